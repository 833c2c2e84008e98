/*
 * Describes a unit type as immutable init-only data, with capabilities such as capture, repair,
 * runway use, transport and attack computed from Class, Domain, Weight, ranges and damage on every
 * read. Because they are computed, changing a unit's Class or MaxRange in a with-expression also
 * changes what it may do. CanCarry combines CarriesLandUnits with CanBeTransported, and
 * CostToEnter hands terrain costing to Rules through the unit's Profile.
 */
namespace Terrain.Core;

/// <summary>
/// A unit definition. Plain data; the <see cref="Source"/> field records provenance.
/// </summary>
public sealed record UnitType
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required Nation Nation { get; init; }
    public required UnitClass Class { get; init; }

    public required Domain Domain { get; init; }
    public required MoveProfile Profile { get; init; }

    public required int MaxHealth { get; init; }

    public required int PierceDamage { get; init; }
    public required int BlastDamage { get; init; }

    /// <summary>
    /// Both ranges default to 1, an adjacent-only attack, and MaxRange also decides whether a drone
    /// self-destructs.
    /// </summary>
    public int MinRange { get; init; } = 1;
    public int MaxRange { get; init; } = 1;

    public required int PierceArmor { get; init; }
    public required int BlastArmor { get; init; }

    public required int Weight { get; init; }
    public required int Move { get; init; }

    /// <summary>Production cost.</summary>
    public required int Cost { get; init; }

    public required TargetDomains Targets { get; init; }

    public bool IsRangedWeapon { get; init; }

    /// <summary>
    /// These capacity values are never read by CanCarry, which checks only the kind of cargo.
    /// </summary>
    public int TransportCount { get; init; }
    public int TransportWeight { get; init; }

    /// <summary>Which footstep sound key this unit uses while moving.</summary>
    public required string MoveSound { get; init; }

    public required string Source { get; init; }

    // --- Capability flags, derived from Class rather than stored. ---

    /// <summary>Infantry, jeep infantry, engineers and snipers can capture.</summary>
    public bool CanCapture => Class is UnitClass.Infantry or UnitClass.JeepInfantry or UnitClass.Engineer or UnitClass.Sniper;

    public bool CanRepairOthers => Class == UnitClass.Engineer;

    /// <summary>Sea drones and drones with a range of 1 expend themselves.</summary>
    public bool SelfDestructs => Class == UnitClass.SeaDrone || Class == UnitClass.Drone && MaxRange <= 1;

    /// <summary>
    /// The &amp;&amp; binds before the ||, so a Plane always needs a runway, while a Drone needs
    /// one only when it does not self-destruct: a Drone with MaxRange 3 needs one, and one with
    /// MaxRange 1 does not.
    /// </summary>
    public bool NeedsRunway => Class == UnitClass.Plane || Class == UnitClass.Drone && !SelfDestructs;

    /// <summary>
    /// Only Engineers carry mines, two each, and every other class gets 0.
    /// </summary>
    public int MineCapacity => Class == UnitClass.Engineer ? Rules.EngineerMineCapacity : 0;

    /// <summary>
    /// What a transport can pick up: land units and drones, other than transports,
    /// with a weight of 3 or less.
    /// </summary>
    public bool CanBeTransported =>
        (Domain == Domain.Land || Class == UnitClass.Drone)
        && Class != UnitClass.Transport
        && Weight <= Rules.MaxCargoUnitWeight;

    /// <summary>A water transport carries land units.</summary>
    public bool CarriesLandUnits => Class == UnitClass.Transport && Domain == Domain.Water;

    /// <summary>
    /// What this unit may carry. A water transport takes land units and naval mines;
    /// every other carrier takes only what can be transported.
    /// </summary>
    public bool CanCarry(UnitType cargo) => CarriesLandUnits
        ? cargo.Domain == Domain.Land || cargo.IsNavalMine
        : cargo.CanBeTransported;

    /// <summary>
    /// CanCarry uses this to let a water transport take naval mines even though they are not land
    /// units.
    /// </summary>
    public bool IsNavalMine => Class == UnitClass.NavalMine;

    /// <summary>Can fire at all — a positive damage and somewhere it can target.</summary>
    public bool CanAttack => (PierceDamage > 0 || BlastDamage > 0) && Targets != 0;

    /// <summary>Travel cost for this unit to enter the given terrain at the given elevation.</summary>
    public int CostToEnter(TerrainType terrain, Elevation elevation) =>
        Rules.TravelCost(Profile, terrain, elevation);
}
