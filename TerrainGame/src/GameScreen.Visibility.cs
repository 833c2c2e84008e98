/*
 * Decides what the current viewer sees on the play screen. It filters the engine's mines by
 * visibility and scan-hiding, and keeps detonating mines shown. It caches an engineer's work and
 * mine-laying hexes, and computes building locks, slot occupants and unit greying from the viewer
 * and the turn phase. Viewer drives mine filtering, locking and slot filtering alike, so all of
 * them switch together when control moves between a human and the other controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Terrain.Core;

namespace Terrain.Game
{

/// <summary>
/// The play screen. Owns the board view, camera and building slots.
/// </summary>
public partial class GameScreen : Node
{
	// ---- mine indicators ----------------------------------------------------

	private void RefreshMines()
	{
		// With no viewer, every mine passes the visibility filter, but mines hidden for a scan are
		// dropped even then.
		var visible = Engine.Mines.Where(m => Viewer is not { } who || Engine.IsMineVisible(m, who))
								  .Where(m => !_hiddenForScan.Contains(m.Position))
								  .ToList();
		// Land and water mines go to separate layers. A held blasting mine is placed by the
		// terrain of its hex, and Distinct keeps a mine that is both visible and held from
		// appearing twice.
		_board.SetMines(
			[..visible.Where(m => !m.Water)
					  .Select(m => m.Position)
					  .Concat(_minesAboutToBlow.Where(h => !Rules.IsWater(_map[h].Terrain)))
					  .Distinct()],
			[..visible.Where(m => m.Water)
					  .Select(m => m.Position)
					  .Concat(_minesAboutToBlow.Where(h => Rules.IsWater(_map[h].Terrain)))
					  .Distinct()]);
	}

	/// <summary>Hold every mine that detonates this resolution, on land and water, so it stays
	/// shown until it gets cleared with its blast.</summary>
	private void HoldBlastingMines(IEnumerable<GameEvent> events)
	{
		// Only mine explosion events add a hex; every other event is ignored here.
		foreach (var e in events.OfType<MineExplodedEvent>())
			_minesAboutToBlow.Add(e.Hex);
	}

	// ---- bridges (and defusing) ---------------------------------------------

	private void RefreshWorkHexes(UnitState engineer)
	{
		// Bridges and mines come from the engine -- the same checks Apply uses.
		_workHexes = [..Engine.BridgeTargets(engineer).Select(t => t.Item1),
					  ..Engine.DefusableMines(engineer).Select(m => m.Position)];
		// Mine laying is separate from defusing, so it gets its own layer.
		_layHexes = [..Engine.MineLayingHexes(engineer)];
		// Only the cached sets are rebuilt; the Work highlight is cleared rather than drawn from
		// them.
		_board.SetHighlight(HighlightKind.Work, []);
	}

	public IReadOnlySet<HexCoord> WorkHexes => _workHexes;
	public IReadOnlySet<HexCoord> LayHexes => _layHexes;
	public BoardView Board => _board;

	/// <summary>The screen position of the engineer's wrench, else null.</summary>
	public Vector2? EngineerWrenchScreenPosition(int unitId)
	{
		// A unit with no wrench yields null rather than a screen position.
		if (!_engineerWrenches.TryGetValue(unitId, out var w)) return null;	// no wrench
		return _camera.Camera.UnprojectPosition(w.GlobalPosition);
	}

	/// <summary>The wrench button in the building slots for the given unit, else
	/// null. Exposed for tests.</summary>
	public TextureButton? SlotWrenchForTest(int unitId)
		=> _slots.FindChild($"wrench_{unitId}", recursive: true, owned: false) as TextureButton;

	// Whose building things are shown. While controllers take their turns it's the last human
	// player, who may be null: there's no loyalty, so everything reads.
	public int? Viewer =>
		Engine.CurrentPlayer.Controller != ControllerType.Human ? _lastHuman : Engine.CurrentPlayer.Index;

	/// <summary>Locked: a building owned by someone not allied with the viewer. With no viewer
	/// or no owner, nothing is locked.</summary>
	public bool IsLocked(BuildingState building) =>
		Viewer is { } v && building.Owner is { } o && !Engine.AreAllied(o, v);

	/// <summary>Who to show in a building's pickup slot: everyone there, or only the viewer's
	/// allies when the building is locked.</summary>
	public List<UnitState> SlotUnits(BuildingState building) =>
		Engine.UnitsAt(building.Position)
			  .Where(u => IsLocked(building) ? Viewer is { } v && Engine.AreAllied(u.Owner, v) : true)
			  .ToList();

	/// <summary>Where a hex's floor is. On a bridge it's the deck level of the bridge view.</summary>
	private Vector3 StandingPoint(HexCoord hex)
	{
		var p = HexLayout.Top(_map, hex);
		if (_map[hex].Terrain == TerrainType.Bridge)
			p.Y = _board.BridgeDeckLevel(hex) ?? BoardView.BridgeMinLevel;
		return p;
	}

	/// <summary>Greyed = done its one thing this turn. A plan-first round has its own rule.</summary>
	private bool IsGreyed(UnitState unit)
	{
		// In a planned round each owner's own phase decides, so any owner's units can grey, not
		// only the current player's.
		if (PlannedRounds && _round is { } r)
			return r.PhaseOf(unit.Owner) != GamePhase.Movement ? unit.HasActed : unit.HasMoved;
		if (unit.Owner != Engine.CurrentPlayer.Index) return false;
		// Outside the move phase a unit greys once it has acted; in the move phase it greys once
		// it has moved.
		return Engine.Phase != GamePhase.Movement ? unit.HasActed : unit.HasMoved;
	}
}
}
