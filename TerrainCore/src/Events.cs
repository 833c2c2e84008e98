using System.Collections.Generic;

namespace Terrain.Core;

/// <summary>Published once per objective step when the active nation scores reward points.
/// <see cref="ObjectiveDone"/> signals that this step was the objective's last and the
/// <see cref="P:Terrain.Core.PlayerState.Points"/> spread reflects the full resolution.</summary>
public sealed record ObjectiveStepCompletedEvent(string ObjectiveId, int Step, Nation Nation,
    bool ObjectiveDone, IReadOnlyDictionary<int, int> Rewards) : GameEvent;

#region Minefields

/// <summary>A minefield on a land hex (<see cref="TerrainType.Mountain"/> always; plains and
/// hills with probability <see cref="GameRules.LandMineChance"/>): a hidden cache of
/// <see cref="GameRules.MineDamage"/>-strong mines rolled at placement that detonates the
/// first time a unit enters the hex and goes empty. Per-nation fog of war
/// (<see cref="RevealedTo"/>): a mine invisibly killing a unit is the point, but the
/// placer's own revealed tile is remembered for the interface until the mines run out. Moving
/// units may enter a minefield and stop; amphibious assaults may not target it.</summary>
public sealed class MineState
{
    /// <summary>Stable identifier: the minefield's index in
    /// <see cref="GameState.Mines"/> at placement. The exact handle for external bindings.</summary>
    public required int Id { get; init; }

    /// <summary>The minefield's hex; at most one per hex.</summary>
    public required HexCoord Position { get; init; }

    /// <summary>The side that laid the minefield.</summary>
    public required int Owner { get; init; }

    /// <summary>A water-side minefield (coastal sea or inland lake <see cref="Rivers.WaterBodies"/>, standing in for
    /// naval mines). Detonates for naval units only: a moving warship takes <see cref="GameRules.MineDamage"/> (1 HP);
    /// damaged and disabled warships stop there, but do not enter a confirmed water minefield. Land forces cross
    /// water over bridges or amphibiously and never meet one, and nothing walks water by entering it, hence
    /// rather than sharing the land fields' walk-into mechanic.</summary>
    public bool Water { get; init; }

    /// <summary>Nations that have seen this minefield (per-nation fog): those scrub it, the
    /// placer among them until it detonates.</summary>
    public HashSet<Nation> RevealedTo { get; init; } = [];
}

#endregion
#region Bridges

/// <summary>A bridge was destroyed, or restored. Like <see cref="TileChangedEvent"/> it
/// mutates no game state (the authoritative record is <see cref="GameState.DestroyedBridges"/>);
/// it exists for the audit log and the presentation, e.g. replaying the scorch texture on a
/// rebuilt span. Published for the destroying nation's extra attack, for field and air-drop
/// demolitions: <see cref="BridgeEngineers"/> repair <i>everything</i> at their hex,
/// so there is no targeted repair to report.</summary>
public sealed record BridgeChangedEvent(HexCoord Hex, bool Destroyed,
    int? EngineerId = null) : GameEvent;

/// <summary>A minefield was laid (the placer logs its name; fog is per nation).</summary>
public sealed record MineLaidEvent(HexCoord Hex,
    int? EngineerId = null) : GameEvent;

/// <summary>A minefield was scrubbed (the field record lingers for the fog of war,
/// like a detonated one).</summary>
public sealed record MineRemovedEvent(HexCoord Hex,
    int? EngineerId = null) : GameEvent;

/// <summary>Minefields entered the acting nation's fog-of-war reveal; mirrors
/// <see cref="UnitsRevealedEvent"/>.</summary>
public sealed record MinesRevealedEvent(IReadOnlyList<HexCoord> Hexes, HexCoord Center,
    int Radius) : GameEvent;

/// <summary>A minefield detonated under an entering unit.</summary>
public sealed record MineExplodedEvent(HexCoord Hex, int UnitId, int Damage,
    int HealthAfter) : GameEvent;

#endregion
#region Loading units onto transports

/// <summary>Units boarded transports/carriers (at the start, or a late reinforcement).</summary>
public sealed record UnitLoadedEvent(int UnitId, int CarrierId) : GameEvent;

#endregion
