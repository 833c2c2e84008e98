/*
 * Defines the records a saved match is built from and the mutable classes that hold a live match.
 * UnitSnapshot mirrors UnitState, but it names the unit's type by TypeId and its transport by
 * CarrierId, while the live unit holds object references. Saving and restoring must therefore map
 * between ids and objects. BuildingSnapshot keeps only Id and Owner, because Owner is the only
 * building field that can change.
 */
using System.Text.Json;

namespace Terrain.Core;

/// <summary>Serializable per-unit state used by snapshots/save/load.</summary>
public sealed record UnitSnapshot(
	int Id, string TypeId, int Owner, int Col, int Row, int Health, int? Slot, bool HasMoved, bool HasActed,
	int Mines = 0, int? CarrierId = null, int? MovePointsLeft = null, int ContactStage = 0, bool LeftBuilding = false
);

/// <summary>Serializable hex coordinate.</summary>
public sealed record HexSnapshot(int Col, int Row);

/// <summary>
/// A mine is stored by its hex and Owner only, and Water defaults to false when omitted.
/// </summary>
public sealed record MineSnapshot(int Id, int Col, int Row, int Owner, List<string> RevealedTo, bool Water = false);

/// <summary>Serializable player ownership of a building.</summary>
public sealed record BuildingSnapshot(int Id, int? Owner);

/// <summary>Declarative player setup: name, nation, color and controller.</summary>
public sealed record PlayerConfig(string Name, Nation Nation, string Color, ControllerType Controller);

/// <summary>Runtime state for one participant of a match.</summary>
public sealed class PlayerState
{
	public required int Index { get; init; }
	public required string Name { get; init; }
	public required Nation Nation { get; init; }
	public required string Color { get; init; }
	public required ControllerType Controller { get; init; }
	public int Budget { get; set; }
	public bool Eliminated { get; set; }
	public int Kills { get; set; }
	public int Losses { get; set; }
	public int Captures { get; set; }
}

/// <summary>Mutable runtime state for one unit on the map.</summary>
public sealed class UnitState
{
	public required int Id { get; init; }
	public required UnitType Type { get; init; }
	/// <summary>
	/// Unlike Id and Type, Owner can be reassigned after the unit is created.
	/// </summary>
	public required int Owner { get; set; }
	public required HexCoord Position { get; set; }
	public required int Health { get; set; }
	public int? Slot { get; set; }
	public bool HasMoved { get; set; }
	public bool HasActed { get; set; }
	/// <summary>
	/// Null is a separate value from zero here, and it is carried as-is into
	/// UnitSnapshot.MovePointsLeft.
	/// </summary>
	public int? MovePointsLeft { get; set; }
	public int ContactStage { get; set; }
	public bool LeftBuilding { get; set; }

	/// <summary>Mines this unit carries.</summary>
	public int Mines { get; set; }

	/// <summary>Composition: the units riding inside this transport.</summary>
	public List<UnitState> Cargo { get; } = [];

	/// <summary>Composition: the transport this unit is riding inside, or null if not cargo.</summary>
	public UnitState? Carrier { get; set; }

	/// <summary>
	/// IsCargo reads only Carrier, and nothing in this class updates the transport's Cargo list, so
	/// loading or unloading must change both sides together or they will disagree.
	/// </summary>
	public bool IsCargo => Carrier is not null;
	/// <summary>
	/// With a MaxHealth of 10, a Health of 7 gives true and a Health of 10 gives false.
	/// </summary>
	public bool IsDamaged => Health < Type.MaxHealth;
}

/// <summary>Mutable runtime state for one terrain building on the map.</summary>
public sealed class BuildingState
{
	public required int Id { get; init; }
	public required BuildingType Type { get; init; }
	public required HexCoord Position { get; init; }
	public required Domain FactoryDomain { get; init; }
	public required BuildingKind Kind { get; init; }
	public required int BudgetValue { get; init; }
	/// <summary>
	/// A null Owner is a valid state and is kept as null in BuildingSnapshot.
	/// </summary>
	public int? Owner { get; set; }
}
