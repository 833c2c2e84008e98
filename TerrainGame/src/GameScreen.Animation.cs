/*
 * Turns the engine's event lists into timed board animations and keeps the camera on the action.
 * AnimateAsync plays events strictly one at a time and dispatches each to a helper. Helpers share
 * _unitNodes, the map from unit id to scene node, and keep it in step with Engine.Units by adding,
 * hiding or freeing nodes. Every wait goes through Delay or a tween, scaled by AnimationSpeed.
 * Alive is checked after waits because the screen can be left while an animation is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class GameScreen : Node
{
	/// <summary>
	/// Frames a player's home at the start of their turn: the headquarters they own, or else the
	/// position of their first unit. If they have neither, the camera stays where it is.
	/// </summary>
	private void FocusOnPlayer(PlayerState player)
	{
		Vector3 center = BoardCenter();
		var headquarters = Engine.Buildings.FirstOrDefault(b => b.Type == BuildingType.Headquarters && b.Owner == player.Index);
		HexCoord? home = headquarters?.Position ?? Engine.Units.FirstOrDefault(u => u.Owner == player.Index)?.Position;
		if (home is not HexCoord h)
			return;
		Vector3 point = HexLayout.Center(h);
		Vector3 offset = center - point;
		// Keeps the current yaw when home lies within one unit of the board centre, where the
		// direction is unreliable; otherwise the yaw is the heading from home toward the centre,
		// using the same formula as TurnTowardAsync.
		float yaw = offset.LengthSquared() < 1f ? _camera.Yaw : Mathf.Atan2(-offset.X, -offset.Z);
		// A short look first, then the rest of the turn in one smooth swing.
		if (_openingView)
		{
			_openingView = false;
			ShowOpeningView(player);
			return;
		}
		// Aims 35% of the way from home to the centre, so the home sits off-centre and the board
		// opens out behind it.
		Vector3 target = point.Lerp(center, 0.35f);
		int span = Mathf.Max(_map.Width, _map.Height);
		// Distance is 1.15 times the longer map side, clamped to 20–40: a 12-wide map gives 13.8,
		// raised to 20; a 30-wide map gives 34.5; a 40-wide map gives 46, capped at 40. Before
		// _started the duration is 0, so the camera snaps.
		_camera.FocusOn(target, yaw, Mathf.Clamp(span * 1.15f, 20f, 40f), _started ? 0.7f / AnimationSpeed : 0f);
	}

	/// <summary>The hexes a command involves. Units that no longer exist are left out.</summary>
	private List<HexCoord> ActionHexes(AiCommand command)
	{
		// Reads positions when called, so before the command runs a mover still stands on its
		// start hex. A unit missing from the engine gives null.
		HexCoord? Unit(int id) => Engine.FindUnit(id)?.Position;
		var hexes = new List<HexCoord?>();
		switch (command)
		{
			// The actor is listed first and the target last; FollowAction relies on this order.
			// Command types not listed here produce an empty list.
			case MoveCommand m: hexes.AddRange([Unit(m.UnitId), m.Destination]); break;
			case AttackCommand a: hexes.AddRange([Unit(a.AttackerId), Unit(a.TargetId)]); break;
			case RepairSelfCommand r: hexes.Add(Unit(r.UnitId)); break;
			case RepairOtherCommand r: hexes.AddRange([Unit(r.EngineerId), Unit(r.TargetId)]); break;
			case BuildCommand b: hexes.Add(Engine.Buildings.FirstOrDefault(x => x.Id == b.BuildingId)?.Position); break;
			case DefuseMineCommand d: hexes.AddRange([Unit(d.EngineerId), d.Hex]); break;
			case LayMineCommand l: hexes.AddRange([Unit(l.EngineerId), l.Hex]); break;
			case ScanMinesCommand s: hexes.Add(Unit(s.EngineerId)); break;
			case BridgeCommand b: hexes.AddRange([Unit(b.EngineerId), b.Hex]); break;
		}
		// OfType drops the nulls left by missing units or buildings.
		return hexes.OfType<HexCoord>().ToList();
	}

	/// <summary>Pans only when an involved hex has left the middle of the free screen area
	/// or lies behind the camera.</summary>
	private void FollowAction(List<HexCoord> hexes, bool atEnd)
	{
		if (hexes.Count == 0)
			return;
		Rect2 area = FreeScreenArea();
		// The inner box is the middle half of the free area on each axis. For a 1000×800 area at
		// the origin it spans x 250–750 and y 200–600.
		var inner = new Rect2(area.GetCenter() - area.Size / 4f, area.Size / 2f);
		Camera3D camera = _camera.Camera;
		bool outside = hexes.Any(hex =>
		{
			Vector3 point = HexLayout.Center(hex);
			// IsPositionBehind is tested first because unprojecting a point behind the camera
			// gives a meaningless screen position.
			return camera.IsPositionBehind(point) || !inner.HasPoint(camera.UnprojectPosition(point));
		});
		if (!outside)
			return;
		// An action with two hexes opens between them; its outcome, or a single hex, is
		// centred on the last hex.
		Vector3 target = !atEnd && hexes.Count == 2
			? HexLayout.Center(hexes[^1]).Lerp(HexLayout.Center(hexes[0]), 0.5f)
			: HexLayout.Center(hexes[^1]);
		// Only the target moves; yaw and distance stay as they are, so following an action never
		// rotates or zooms the view.
		_camera.FocusOn(target, _camera.Yaw, _camera.Distance, 0.35f / AnimationSpeed);
	}

	/// <summary>The status text shown in the help label.</summary>
	public string StatusText => _helpLabel.Text;

	// ---- AI opponents -------------------------------------------------------------

	/// <summary>Waits for the player to read the shown reason — an input wait, so it is not
	/// compressed. <see langword="false"/> when the game has left this screen.</summary>
	private async Task<bool> HoldForReasoningAsync(CancellationToken token)
	{
		// Returns at once when no reasoning is on screen or the screen is gone.
		if (_reasoningShown == null || !Alive)
			return Alive;
		// The source is also stored in _reasoningRead. This method only awaits it, so it finishes
		// when that source is completed elsewhere or the token cancels it.
		var read = _reasoningRead = new TaskCompletionSource();
		_reasoningWaiting.Visible = true;
		// The registration is disposed when the method exits, so a later cancellation cannot touch
		// a finished wait.
		using var _ = token.Register(() => read.TrySetCanceled());
		try { await read.Task; }
		catch (OperationCanceledException) { return false; }
		if (Alive)
			UpdateHud();
		return Alive;
	}

	// ---- Playback -----------------------------------------------------------------

	/// <summary>Seconds on the shared animation clock, scaled by the animation speed.</summary>
	private Task Delay(float seconds)
	{
		var source = new TaskCompletionSource();
		// The timer cannot be cancelled, so callers check Alive after awaiting. At speed 2,
		// Delay(0.5f) lasts 0.25 seconds.
		GetTree().CreateTimer(seconds / AnimationSpeed).Timeout += () => source.TrySetResult();
		return source.Task;
	}

	private async Task AnimateAsync(IReadOnlyList<GameEvent> events)
	{
		// Each event is awaited in full before the next starts, so animations never overlap and
		// appear in engine order.
		foreach (GameEvent e in events)
		{
			if (!Alive)
				return;
			switch (e)
			{
				case UnitMovedEvent move:
					await AnimateMoveAsync(move);
					break;
				case AttackEvent attack:
					await AnimateFireAsync(attack);
					break;
				case UnitDestroyedEvent destroyed:
					await AnimateDestroyedAsync(destroyed.UnitId);
					break;
				case UnitRepairedEvent repaired:
					if (repaired.RepairerId is int repairer)
						await TurnTowardAsync(repairer, StandingPoint(repaired.Position));
					await AnimateRepairAsync(repaired);
					break;
			case BuildingCapturedEvent captured:
				// First throws if the captured building id is not in Engine.Buildings.
				BuildingState goal = Engine.Buildings.First(b => b.Id == captured.BuildingId);
				if (goal.Type == BuildingType.Headquarters)
					await AnimateHeadquartersFallAsync(goal,
						captured.OldOwner is int formerOwner ? Engine.Players[formerOwner].Color : BuildingModels.NeutralColor,
						Engine.Players[captured.NewOwner].Color);
				else
				{
					_board.UpdateBuilding(goal, BuildingColor(goal), true);
					_main.Audio.Play("capture");
				}
				// The label names the building's kind in the new owner's colour, for headquarters
				// and other buildings alike.
				FloatText(StandingPoint(goal.Position) + Vector3.Up * 1.6f, Localization.T($"building.{goal.Kind}"), new Color(Engine.Players[captured.NewOwner].Color), 64);
				await Delay(0.5f);
				break;
			case UnitsTakenOverEvent taken:
				foreach (int id in taken.UnitIds)
				{
					// Each taken unit's node is rebuilt so it shows its new owner. A unit the
					// engine no longer has is only removed.
					if (_unitNodes.Remove(id, out UnitNode? old))
						old.QueueFree();
					if (Engine.FindUnit(id) is { } unit)
						AddUnitNode(unit);
				}
				LayoutUnits();
				Toast(Localization.T("event.taken_over", taken.UnitIds.Count, Engine.Players[taken.NewOwner].Name));
				await Delay(0.5f);
				break;
			case UnitBuiltEvent built:
				if (Engine.FindUnit(built.UnitId) is { } born)
					AddUnitNode(born);
				_main.Audio.Play("build");
				LayoutUnits();
				await Delay(0.3f);
				break;
			case PlayerEliminatedEvent eliminated:
				await AnimateEliminatedAsync(eliminated);
					break;
				case BridgeChangedEvent changed:
					if (changed.EngineerId is int engineerId)
						await TurnTowardAsync(engineerId, StandingPoint(changed.Hex));
					_board.SetBridgeDestroyed(changed.Hex, changed.Destroyed);
					_main.Audio.Play(changed.Destroyed ? "explosion" : "repair");
					if (changed.Destroyed)
						Effects.Explosion(this, StandingPoint(changed.Hex) + Vector3.Up * 0.3f, 1.3f, AnimationSpeed);
					else
						SpawnFlash(StandingPoint(changed.Hex) + Vector3.Up * 0.4f, new Color("#6fd0ff"), 1f);
					FloatText(StandingPoint(changed.Hex) + Vector3.Up * 1.2f,
						Localization.T(changed.Destroyed ? "event.bridge_destroyed" : "event.bridge_repaired"),
						new Color(changed.Destroyed ? "#ffb347" : "#7fd6ff"), 48);
					await Delay(0.6f);
					break;
				case MineLaidEvent laid:
					if (laid.EngineerId is int layer)
						await TurnTowardAsync(layer, StandingPoint(laid.Hex));
					RefreshMines();
					_main.Audio.Play("mine_lay");
					await Delay(0.35f);
					break;
				case MineRemovedEvent removed:
					if (removed.EngineerId is int sweeper)
						await TurnTowardAsync(sweeper, StandingPoint(removed.Hex));
					RefreshMines();
					_main.Audio.Play("repair");
					await Delay(0.35f);
					break;
				case MinesRevealedEvent reveal:
					await AnimateScanAsync(reveal);
					break;
				case MineExplodedEvent exploded:
					// Removed before RefreshMines so the redraw no longer treats this hex as about
					// to blow.
					_minesAboutToBlow.Remove(exploded.Hex);
					_main.Audio.Play("explosion");
					Effects.Explosion(this, StandingPoint(exploded.Hex) + Vector3.Up * 0.2f, 0.9f, AnimationSpeed);
					if (_unitNodes.TryGetValue(exploded.UnitId, out UnitNode? hurt))
						hurt.SetHealth(exploded.HealthAfter);
					FloatText(StandingPoint(exploded.Hex) + Vector3.Up * 1.2f,
						$"{Localization.T("event.mine_exploded")} -{exploded.Damage}", new Color("#ff5a4a"), 56);
					RefreshMines();
					await Delay(0.5f);
					break;
				case ObjectiveStepCompletedEvent objective:
					AnnounceObjective(objective);
					await Delay(0.6f);
					break;
				case UnitLoadedEvent loaded:
					if (_unitNodes.TryGetValue(loaded.UnitId, out UnitNode? passenger))
						passenger.Visible = false;
					_main.Audio.Play("click");
					await Delay(0.15f);
					break;
			}
		}
		// Stats are refreshed once per batch, after every event has played.
		if (Alive)
			UpdateStats();
	}

	/// <summary>Walks one unit along its path, turning to each new heading and leaving a dust
	/// or wake trail.</summary>
	private async Task AnimateMoveAsync(UnitMovedEvent e)
	{
		if (!_unitNodes.TryGetValue(e.UnitId, out UnitNode? node))
			return;
		UnitType type = node.Type;
		// Resets visibility and scale and snaps to the first path hex, so a hidden or shrunken
		// unit starts the move in a clean state. Path must hold at least one hex.
		node.Visible = true;
		node.Scale = Vector3.One;
		node.Position = StandingPoint(e.Path[0]) + new Vector3(0, node.Altitude, 0);
		_main.Audio.StartLoop(_main.Audio.Has(type.MoveSound) ? type.MoveSound : "move_wheels");
		CpuParticles3D? trail = null;
		// Air units and units flying above ground get no trail. Naval units get a wake placed
		// lower than the dust used on land.
		if (type.Domain != Domain.Air && node.Altitude <= 0f)
		{
			trail = Effects.Trail(type.Domain == Domain.Water);
			trail.Position = new Vector3(0, type.Domain == Domain.Water ? 0.02f : 0.05f, 0);
			node.AddChild(trail);
			trail.SpeedScale = AnimationSpeed;
			trail.Emitting = true;
		}
		Vector3 from = node.Position;
		foreach (HexCoord hex in e.Path.Skip(1))
		{
			Vector3 point = StandingPoint(hex) + new Vector3(0, node.Altitude, 0);
			node.Face(point - from);
			Tween tween = CreateTween();
			// Each hex step takes 0.16 seconds at speed 1. The unit turns to the new heading
			// before the step starts.
			tween.TweenProperty(node, "position", point, 0.16f / AnimationSpeed);
			await ToSignal(tween, Tween.SignalName.Finished);
			if (!Alive)
				return;
			from = point;
		}
		_main.Audio.StopLoop();
		if (trail != null)
		{
			// Let the puff drift a moment behind the unit, then let its last few go
			// unreplenished — keeping a node for it would leak on every completed move.
			trail.Emitting = false;
			GetTree().CreateTimer(1.5f / AnimationSpeed).Timeout += () =>
			{
				// The trail is a child of the unit node, so it may already be freed with that unit
				// when the timer fires.
				if (GodotObject.IsInstanceValid(trail))
					trail.QueueFree();
			};
		}
	}

	/// <summary>Turns a unit on the spot to face a point before the event it explains is
	/// shown. Short, and shortest-way round.</summary>
	private async Task TurnTowardAsync(int unitId, Vector3 point)
	{
		// Hidden units, such as loaded passengers, are not turned.
		if (!_unitNodes.TryGetValue(unitId, out UnitNode? node) || !node.Visible)
			return;
		Vector3 offset = point - node.Position;
		// Skips targets within 0.01 units horizontally, where the heading is undefined.
		if (new Vector2(offset.X, offset.Z).LengthSquared() < 1e-4f)
			return;
		float start = node.Rotation.Y;
		// Wrapping the difference into −π..π turns the short way round: from 170° toward −170° the
		// turn is +20°, not −340°.
		float turn = Mathf.Wrap(Mathf.Atan2(-offset.X, -offset.Z) - start, -Mathf.Pi, Mathf.Pi);
		if (Mathf.Abs(turn) < 0.05f)
			return;
		// The turn takes 0.12 s plus up to 0.25 s in proportion to the angle: a half turn takes
		// 0.37 s and a quarter turn 0.245 s at speed 1.
		float seconds = (0.12f + 0.25f * Mathf.Abs(turn) / Mathf.Pi) / AnimationSpeed;
		Tween tween = CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		tween.TweenMethod(Callable.From<float>(t =>
		{
			// The node can be freed while the tween is still running.
			if (IsInstanceValid(node))
				node.Rotation = new Vector3(0, start + turn * t, 0);
		}), 0f, 1f, seconds);
		await ToSignal(tween, Tween.SignalName.Finished);
	}

	private async Task AnimateScanAsync(MinesRevealedEvent e)
	{
		// Revealed mines the viewer can see are hidden first, or all of them when there is no
		// viewer, so each one appears when the sweep reaches its hex. ToHashSet removes duplicate
		// hexes.
		foreach (HexCoord hex in e.Hexes.Where(hex => Viewer is not int viewer
			|| Engine.Mines.Any(m => m.Position == hex && Engine.IsMineVisible(m, viewer))).ToHashSet())
			_hiddenForScan.Add(hex);
		RefreshMines();
		var covered = new List<HexCoord>();
		// Hexes are swept ring by ring outward, and within each ring by angle around the centre,
		// so the highlight spreads like a radar sweep.
		var order = _map.AllHexes()
			.Where(h => h.DistanceTo(e.Center) <= e.Radius)
			.OrderBy(h => h.DistanceTo(e.Center))
			.ThenBy(h => Mathf.Atan2(HexLayout.Center(h).Z - HexLayout.Center(e.Center).Z,
				HexLayout.Center(h).X - HexLayout.Center(e.Center).X));
		// Only every second empty hex pauses, for 0.035 s, so large radii do not drag on. A hex
		// with a mine pauses for 0.18 s instead.
		int step = 0;
		foreach (HexCoord hex in order)
		{
			if (!Alive) return;
			covered.Add(hex);
			_board.SetHighlight(HighlightKind.Scan, covered);
			if (_hiddenForScan.Remove(hex))
			{
				RefreshMines();
				_main.Audio.Play("click");
				SpawnFlash(StandingPoint(hex) + Vector3.Up * 0.25f, new Color("#ffb347"), 0.9f);
				FloatText(StandingPoint(hex) + Vector3.Up * 0.9f, "!", new Color("#ff8a30"), 80);
				await Delay(0.18f);
			}
			else if (++step % 2 == 0)
				await Delay(0.035f);
		}
		// Any revealed hex outside the swept radius would otherwise stay hidden.
		_hiddenForScan.Clear();
		RefreshMines();
		Toast(Localization.T("event.mines_found", e.Hexes.Count));
		await Delay(0.25f);
		// The scan highlight stays up through the toast and is cleared only at the end.
		_board.SetHighlight(HighlightKind.Scan, []);
	}

	private async Task AnimateDestroyedAsync(int unitId)
	{
		if (!_unitNodes.TryGetValue(unitId, out UnitNode? node))
			return;
		_main.Audio.Play("explosion");
		// The effects use the node's position before it is freed.
		Effects.Explosion(this, node.Position + Vector3.Up * 0.35f, 1.1f, AnimationSpeed);
		Effects.WreckSmoke(this, node.Position + Vector3.Up * 0.15f, 9f);
		// Removing the id makes later events for this unit skip their animation.
		_unitNodes.Remove(unitId);
		node.QueueFree();
		await Delay(0.45f);
	}

	private async Task AnimateRepairAsync(UnitRepairedEvent e)
	{
		_main.Audio.Play("repair");
		if (_unitNodes.TryGetValue(e.UnitId, out UnitNode? node) && Engine.FindUnit(e.UnitId) is { } unit)
		{
			node.SetHealth(unit.Health);
			FloatText(node.Position + Vector3.Up * 1.2f, "+", new Color("#55ff77"), 120);
		}
		await Delay(0.55f);
	}

	/// <summary>A collapse is not a kill, even though both use the explosion — it says a
	/// player lost, and removes that player's surviving machines.</summary>
	private async Task AnimateEliminatedAsync(PlayerEliminatedEvent e)
	{
		Toast(Localization.T("event.eliminated", Engine.Players[e.PlayerIndex].Name));
		// Collects every node whose unit the engine no longer has, not only this player's units.
		// ToList copies the keys so the dictionary can be changed inside the loop.
		var finalLosses = _unitNodes.Keys.Where(id => Engine.FindUnit(id) == null).ToList();
		_main.Audio.Play("explosion");
		foreach (int id in finalLosses)
		{
			UnitNode node = _unitNodes[id];
			Effects.Explosion(this, node.Position + Vector3.Up * 0.3f, 0.8f, AnimationSpeed);
			_unitNodes.Remove(id);
			node.QueueFree();
		}
		// Its own headquarters, where it has one and it now stands neutral.
		BuildingState? goal = Engine.Winner is { }
			? _map.Buildings.Where(b => b.Type == BuildingType.Headquarters && b.Owner == e.PlayerIndex)
				.Select(b => Engine.Buildings.FirstOrDefault(x => x.Position == HexCoord.FromOffset(b.Col, b.Row)))
				.FirstOrDefault(x => x is { Owner: null })
			: null;
		// The headquarters fall plays only when a game winner exists, a surviving player of that
		// nation exists, and one of the eliminated player's starting headquarters is now neutral.
		if (goal != null && Engine.Players.FirstOrDefault(p => !p.Eliminated && p.Nation == Engine.Winner) is { } winnerState)
			await AnimateHeadquartersFallAsync(goal, Engine.Players[e.PlayerIndex].Color, winnerState.Color);
		// Every building is redrawn in its current colour.
		foreach (BuildingState building in Engine.Buildings)
			_board.UpdateBuilding(building, BuildingColor(building), true);
		// Every building in Engine.Buildings is redrawn just before this final pause.
		await Delay(0.6f);
	}
}
