/*
 * Handles the end of battles and the end of the game, and runs planned games. A captured
 * headquarters is shown by moving the camera to it, removing its old bunting, raising a temporary
 * flag in the new colour with a tween, and then redrawing the building. Flashes and floating
 * labels are short-lived nodes that fade out and free themselves once their tweens finish. When
 * someone wins, the result is saved, a matching resumable save is deleted, and a statistics grid
 * is built. The planned-game loop alternates part 0 and part 1 on a shared engine until there is a
 * winner. Most animation durations are divided by AnimationSpeed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class GameScreen
{
	// ---- Combat animation ----
	private async Task AnimateHeadquartersFallAsync(BuildingState headquarters, string oldColor, string newColor)
	{
		Vector3 hqTop = HexLayout.Top(_map, headquarters.Position);
		// Pushes the look point about 1.39 world units (0.8 / tan 30°) along Z from the top of the
		// headquarters.
		Vector3 hqLook = hqTop + new Vector3(0, 0, 0.8f / Mathf.Tan(Mathf.DegToRad(30)));
		Vector2 viewport = GetViewport().GetVisibleRect().Size;
		float focusDistance = 8f, vfov = Mathf.DegToRad(_camera.Camera.Fov / 2);
		// The 16 is twice focusDistance: at 8 units the visible height is 16·tan(half FOV). With a
		// 75° FOV, tan 37.5° ≈ 0.767, so 1080 px / 12.27 ≈ 88 px per unit. If focusDistance
		// changes, this constant must change with it.
		float scale = viewport.Y / (16 * Mathf.Tan(vfov)); // Screen pixels per world unit.
		// Converts the pixel gap between the viewport centre and the free screen area's centre
		// into world units, so the headquarters lands in the middle of the unobstructed area.
		hqLook.X -= (viewport.X / 2 - FreeScreenArea().GetCenter().X) / scale;
		_camera.FocusOn(hqLook, Mathf.Pi, focusDistance, 0.9f / AnimationSpeed, -30f);
		await Delay(1.0f);

		// The old combat bunting stops being drawn as soon as the flag starts to fall.
		_board.UpdateBuilding(headquarters, oldColor, false);
		await Delay(0.5f);
		// The temporary flag starts at FlagBottom in the new owner's colour, lightened by 15%.
		var flag = new MeshInstance3D { Mesh = new BoxMesh { Size = BuildingModels.FlagSize },
			MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(newColor).Lightened(0.15f) },
			Position = hqTop + BuildingModels.FlagBottom };
		AddChild(flag);
		var fall = CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		fall.TweenProperty(flag, "position", hqTop + BuildingModels.FlagTop, 1.6f / AnimationSpeed);
		// The capture sound and the repaint wait until the flag has fully risen.
		await ToSignal(fall, Tween.SignalName.Finished);

		_main.Audio.Play("capture");
		_board.UpdateBuilding(headquarters, newColor, true);
		// The temporary flag is freed only after the building has been redrawn in the new colour,
		// so the change shows up in the same frame.
		flag.QueueFree();
		await Delay(0.7f);
	}

	private void SpawnFlash(Vector3 position, Color color, float size)
	{
		// Alpha transparency is required; without it, the albedo alpha tween below would have no
		// visible effect.
		var material = new StandardMaterial3D { AlbedoColor = color, EmissionEnabled = true, Emission = color,
			EmissionEnergyMultiplier = 4, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
		var ring = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 12, Rings = 6 },
			MaterialOverride = material, Position = position, Scale = Vector3.One * 0.2f,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		AddChild(ring);
		// The two tweens run in parallel. The sphere grows from 0.2 to size in 0.28 s and fades in
		// 0.32 s. Chain waits for both before freeing it.
		var t = CreateTween().SetParallel();
		t.TweenProperty(ring, "scale", Vector3.One * size, 0.28f / AnimationSpeed);
		t.TweenProperty(material, "albedo_color:a", 0f, 0.32f / AnimationSpeed);
		t.Chain().TweenCallback(Callable.From(ring.QueueFree));
	}

	private void FloatText(Vector3 position, string text, Color color, int fontSize = 64)
	{
		// With NoDepthTest and render priority 4 over the outline's 3, the text draws over terrain
		// and stays above its own outline.
		var label = new Label3D { Text = text, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
			FontSize = fontSize, OutlineSize = 16, Modulate = color, PixelSize = 0.012f, Position = position,
			RenderPriority = 4, OutlineRenderPriority = 3 };
		AddChild(label);
		var t = CreateTween().SetParallel();
		t.TweenProperty(label, "position", position + Vector3.Up * 1.1f, 0.95f / AnimationSpeed);
		// The fade starts 0.4 into the rise, so the label finishes rising at 0.95 and is freed at
		// 1.35 (before scaling).
		t.TweenProperty(label, "modulate:a", 0f, 0.95f / AnimationSpeed).SetDelay(0.4f / AnimationSpeed);
		t.Chain().TweenCallback(Callable.From(label.QueueFree));
	}

	private void FinishGame()
	{
		ShowTab(PanelTab.Map); // At the end, only the whole battlefield and the result table are visible.
		// Precondition: a winner must be set, because Nullable.Value throws otherwise.
		var winner = Engine.Winner.Value;
		// Produces, for example, "Anna (AI) vs Bert". The parenthesised part appears only when
		// ControllerLabel returns non-null.
		string players = string.Join(" vs ", Engine.Players.Select(player => ControllerLabel(player.Index) is { } label ?
			$"{player.Name} ({label})" : player.Name));
		_main.Database.SaveResult(_map.Id, winner, Engine.Round, players);
		// Once a finished game is in the statistics, the same rounds should not remain as a pending resumable copy.
		if (_main.Database.LoadSavedGame()?.GameId == GameId) _main.Database.DeleteSavedGame();
		_main.Audio.Play("victory");
		_endTitle.Text = Localization.T("end.title", Localization.T($"nation.team.{winner}"));
		CloseTurn();
		// Totals the Turns counters across every entry in _times.
		int turns = _times.Values.Sum(time => time.Turns);
		_endDetail.Text = Localization.T("end.summary", Clock(GameSeconds), Engine.Round, turns);
		FillEndStatistics();
		_endPanel.Visible = true;
		UpdateHud();
	}

	private void FillEndStatistics()
	{
		// QueueFree only deletes at the end of the frame, so RemoveChild takes old labels out of
		// the grid immediately. Without it, the new cells would be shifted.
		foreach (Node child in _endStats.GetChildren(false)) { _endStats.RemoveChild(child); child.QueueFree(); }
		// The grid has one label column plus one column per player.
		_endStats.Columns = Engine.Players.Count + 1;
		float width = _hudRoot.Size.X - EndMargin - EndLabelWidth - Engine.Players.Count * 22;
		// The leftover width is shared among players and clamped between EndMargin and 220 px per
		// column.
		float column = Mathf.Clamp(width / Engine.Players.Count, EndMargin, 220);
		void Cell(string text, Color? color = null, bool right = false)
		{
			AddEndCell(text, color, right, column);
		}
		// An empty top-left cell keeps the player headers aligned over their value columns.
		Cell("");
		foreach (var player in Engine.Players)
		{
			// Eliminated players keep their colour but are dimmed to 55% opacity.
			Color color = new Color(player.Color).Lightened(0.25f); color.A = player.Eliminated ? 0.55f : 1;
			Cell(StatName(player), color, true);
		}
		foreach (var row in StatGroups().SelectMany(group => group))
		{
			Cell(Localization.T(row.Key), new Color("#8fa3b2"));
			// Values are emitted in Engine.Players order, the same order as the header row, so
			// each column stays with its player.
			foreach (var player in Engine.Players) Cell(row.Value(player), right: true);
		}
	}
	private void FitEndTable()
	{
		// Rows do not fill the whole end panel horizontally; only the real table grows, up to the width of the game area.
		Vector2 size = _endStats.GetCombinedMinimumSize();
		// Height is min(table, max(120, hud height − 230)). For example, a 700 px HUD caps a 900
		// px table at 470, and a 300 px HUD still allows 120.
		_endScroll.CustomMinimumSize = new Vector2(size.X, Mathf.Min(size.Y, Mathf.Max(120, _hudRoot.Size.Y - EndOverhead)));
	}
	private static string Clock(double seconds)
	{
		// Below ten seconds, a tenth is still shown.
		if (seconds < 10) return $"{Math.Max(0, seconds):0.0} s";
		// 42.3 gives "42 s". Negative input falls into the branch above and is shown as "0.0 s".
		if (seconds < 60) return $"{seconds:0} s";
		var duration = TimeSpan.FromSeconds(seconds);
		// 125 s gives "2:05"; 3725 s gives "1:02:05".
		return duration.TotalHours >= 1
			? $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}"
			: $"{duration.Minutes}:{duration.Seconds:00}";
	}
	public GridContainer EndStatsForTest => _endStats;
	public void ShowEndPanelForTest()
	{
		// Uses the first player's nation and zero turns, and saves no result.
		_endTitle.Text = Localization.T("end.title", Localization.T($"nation.team.{Engine.Players[0].Nation}"));
		_endDetail.Text = Localization.T("end.summary", Clock(GameSeconds), Engine.Round, 0);
		_endPanel.Visible = true;
		FillEndStatistics();
	}
	public IReadOnlyList<Button> SlotButtonsForTest => _slots.GetChildren(false).OfType<Button>().ToList();
	public bool StartedForTest => _started;
	public bool BuildDialogVisibleForTest => _buildDialog.Visible;
	/// <summary>
	/// IsInstanceValid makes a node that has already been freed report null instead of throwing.
	/// </summary>
	public Vector3? UnitNodePositionForTest(int unitId) => _unitNodes.TryGetValue(unitId, out var n) && GodotObject.IsInstanceValid(n) ? n.GlobalPosition : null;
	public Vector3 StandingPointForTest(HexCoord hex) => StandingPoint(hex);
	/// <summary>
	/// The model's height above the unit's own altitude.
	/// </summary>
	public float? UnitModelHeightForTest(int unitId) => _unitNodes.TryGetValue(unitId, out var n) ? n.Position.Y - n.Altitude : null;
	public bool? UnitGreyedForTest(int unitId) => _unitNodes.TryGetValue(unitId, out var n) ? n.Greyed : null;
	public bool? ShouldBeGreyedForTest(UnitState unit) =>
		(!_animatingUnits.ContainsKey(unit.Id) || !_executing || _shownUnits.Contains(unit.Id)) && IsGreyed(unit);
	public float? BridgeDeckLevelForTest(HexCoord hex) => _board.BridgeDeckLevel(hex);
	/// <summary>
	/// True when the preview label sits at least 8 px above the viewport bottom and comes before
	/// the portrait in child order, so the portrait draws over it.
	/// </summary>
	public bool PreviewFullyVisibleForTest =>
		_previewLabel.Visible
		&& _previewLabel.GetGlobalRect().End.Y <= GetViewport().GetVisibleRect().Size.Y - 8
		&& _previewLabel.GetIndex() < _portrait.GetIndex();
	public string HealthTextForTest(int unitId) => _unitNodes[unitId].HealthText;
	public bool SkullShownForTest(int unitId) => _unitNodes[unitId].ShowsSkull;
	public int HoverRangeCountForTest => _board.HighlightCount(HighlightKind.HoverRange);
	public int HighlightCountForTest(HighlightKind kind) => _board.HighlightCount(kind);
	public int BuildingRingCountForTest(HighlightKind kind) => _board.BuildingRingCount(kind);
	public bool WholeBoardVisibleForTest()
	{
		var free = FreeScreenArea();
		// Every hex centre must project inside the free screen area.
		return _map.AllHexes().All(hex => free.HasPoint(_camera.Camera.UnprojectPosition(HexLayout.Center(hex))));
	}
	public void ClearSelectionForTest() => ClearSelection();
	public Vector2? UnitScreenPositionForTest(int unitId) =>
		_unitNodes.TryGetValue(unitId, out var unit) ? _camera.Camera.UnprojectPosition(unit.GlobalPosition + Vector3.Up * 0.25f) : null;
	public Vector2 ScreenPosition(HexCoord hex) { Vector3 top = HexLayout.Top(_map, hex); return _camera.Camera.UnprojectPosition(top); }
	public void RefreshForTest() => LayoutUnits();
	public void PressSlotForTest(UnitState unit) => OnSlotPressed(unit);
	public void ShowNothingForTest() => ShowNothing();
	public Task BuildForTest(int buildingId, string typeId) => RunCommandAsync(() => Engine.Build(buildingId, typeId));
	public Task HeadquartersFallForTest(BuildingState headquarters, int newOwner)
		=> AnimateHeadquartersFallAsync(headquarters, BuildingColor(headquarters), Engine.Players[newOwner].Color);
	public void FocusForTest(HexCoord hex, float distance = 26f, float? pitchDegrees = null)
		=> _camera.FocusOn(HexLayout.Center(hex), _camera.Yaw, distance, 0f, pitchDegrees);
	/// <summary>Whether the current game uses one nation-wide planning round per part instead of independent unit commands.</summary>
	public bool IsPlanning => _plan != null;
	public static float AiPlanDelaySecondsForTest { get; set; } = 0.45f;
	public int StatusPlayerForTest => _statusPlayer;
	public Button ResetPlanButtonForTest => _resetPlanButton;
	public IReadOnlyCollection<int> UnitNodeIdsForTest => _unitNodes.Keys.ToList();
	public bool AnimatingForTest(int unitId) => _animatingUnits.ContainsKey(unitId);
	public bool UnitModelVisibleForTest(int unitId) => _unitNodes.TryGetValue(unitId, out var n) && n.Visible;
	/// <summary>
	/// Lists UnitNode children that are not queued for deletion yet are not tracked in _unitNodes.
	/// </summary>
	public IReadOnlyList<(string Name, Vector3 Position)> OrphanUnitModelsForTest =>
		GetChildren(false).OfType<UnitNode>()
			.Where(n => !n.IsQueuedForDeletion() && !_unitNodes.Values.Contains(n))
			.Select(n => (n.Name.ToString(), n.Position)).ToList();
	public Task CommandForTest(AiCommand command) => RunCommandAsync(() => Cmd(command));
	public bool IsExecuting => _executing;
	public int PartForTest => _part;
	public PlanSession PlanForTest => _plan;
	/// <summary>
	/// During a planned game this is the shared engine. Otherwise it is the live engine.
	/// </summary>
	public GameEngine SharedEngine => _shared ?? Engine;
	/// <summary>
	/// While planning, commands go through the plan session instead of directly against the engine.
	/// </summary>
	private ActionResult Cmd(AiCommand command) => _plan == null ? AiCommandExecutor.Execute(Engine, command) : _plan.Run(command);
	/// <summary>Plans for one whole turn or action phase, then executes it in part 0–1.</summary>
	private async Task RunPlannedGameAsync()
	{
		// Every unit plans against the same shared state; the live engine replaces it only after the timeline.
		_shared = Engine;
		_restoredPlans = _snapshot?.PendingPlans;
		// A game resumed in the Action phase continues at part 1.
		_part = _shared.Phase == GamePhase.Action ? 1 : 0;
		// The start time is set only once, so a resumed game keeps its clock.
		if (_gameStartedUsec == 0) _gameStartedUsec = Godot.Time.GetTicksUsec();
		while (Alive && !_shared.Winner.HasValue)
		{
			_shared.SetPhase(_part == 0 ? GamePhase.Movement : GamePhase.Action);
			PlanningRound round = await PlanAndExecutePartAsync(_part);
			// If the screen is no longer alive or planning yields no round, the method returns
			// without restoring Engine or clearing Busy.
			if (!Alive || round == null) return;
			if (_shared.Winner.HasValue) break; // An elimination immediately ends the game; the last move keeps its animation.
			if (_part == 0) { round.FinishPart(); _part = 1; }
			else
			{
				// Engine is swapped to the shared state before animating, so the animation and
				// SyncWithEngine see the finished turn.
				var turn = round.Finish(); _part = 0; Engine = _shared;
				await AnimateAsync(turn.Events); SyncWithEngine();
				// The following turn starts with building preparation, not with a fresh core count.
				UpdateHud();
			}
		}
		// Reached after a win, or when the screen is no longer alive. Either way, the live engine
		// becomes the shared state and input is released.
		Engine = _shared;
		Busy = false;
		if (_shared.Winner.HasValue && Alive)
		{
			// The selection and panels are cleared before FinishGame switches to the map and shows
			// the result table.
			ClearSelection(); ShowNothing(); FinishGame();
		}
	}
	public bool UnitShownForTest(int id) => _shownUnits.Contains(id);
}
