/*
 * Holds the fixed numbers of the game: building slots and protection, budgets, mine types,
 * per-terrain protection, and movement costs for each move profile. TravelCost combines a
 * profile's terrain column with an elevation surcharge. Roads and bridges ignore height, and dirt
 * roads soften it.
 */
namespace Terrain.Core;

public static class Rules
{
    /// <summary>
    /// A sentinel for "cannot enter". TravelCost returns it before any addition, so it never
    /// overflows into a negative cost.
    /// </summary>
    public const int Impassable = int.MaxValue;
    public const int BuildingSlots = 6;
    public const int RepairCostPercent = 30;
    public const int EngineerMineCapacity = 2;
    public const int EngineerStartMines = 1;
    /// <summary>Радиус поиска мин сапёром, в гексах.</summary>
    public const int MineScanRadius = 3;

    /// <summary>Наибольший вес юнита, который можно взять грузом.</summary>
    public const int MaxCargoUnitWeight = 3;

    /// <summary>Мины: наземная и морская.</summary>
    public static readonly MineType LandMine = new("landmine", 20, 45, 0, 0, 1, "https://en.wikipedia.org/wiki/TM-62");
    /// <summary>
    /// By position in MineType, both mines do 20 pierce damage, have zero radius and range, and
    /// weigh 1; the water mine's blast damage is 70 against the land mine's 45.
    /// </summary>
    public static readonly MineType WaterMine = new("watermine", 20, 70, 0, 0, 1, "https://en.wikipedia.org/wiki/Naval_mine");

    /// <summary>Защита гекса с постройкой; у штаба она больше.</summary>
    public const int BuildingProtection = 15;
    /// <summary>
    /// BuildingProtectionOf picks this value for the headquarters and BuildingProtection for every
    /// other building type.
    /// </summary>
    public const int HeadquartersProtection = 25;

    /// <summary>Защита клетки от пробития и от взрыва.</summary>
    public static readonly IReadOnlyDictionary<TerrainType, TerrainInfo> Terrain = new Dictionary<TerrainType, TerrainInfo>
    {
        [TerrainType.Road] = new(TerrainType.Road, 0, 0),
        [TerrainType.DirtRoad] = new(TerrainType.DirtRoad, 0, 0),
        [TerrainType.Meadow] = new(TerrainType.Meadow, 0, 0),
        [TerrainType.River] = new(TerrainType.River, 0, 0),
        [TerrainType.Sea] = new(TerrainType.Sea, 0, 0),
        [TerrainType.DeepSea] = new(TerrainType.DeepSea, 0, 0),
        [TerrainType.Bridge] = new(TerrainType.Bridge, 0, 0),
        [TerrainType.Forest] = new(TerrainType.Forest, 10, 10),
        [TerrainType.Scrub] = new(TerrainType.Scrub, 5, 5),
        [TerrainType.City] = new(TerrainType.City, BuildingProtection, BuildingProtection),
        [TerrainType.SandDesert] = new(TerrainType.SandDesert, 0, 0),
        [TerrainType.Moor] = new(TerrainType.Moor, 0, 5),
    };

    /// <summary>
    /// Factory 100, headquarters 200, and 50 for every other building type.
    /// </summary>
    public static int DefaultBudgetValue(BuildingType type) => type switch
    {
        BuildingType.Factory => 100,
        BuildingType.Headquarters => 200,
        _ => 50
    };

    public static int BuildingProtectionOf(BuildingType type) => type == BuildingType.Headquarters ? HeadquartersProtection : BuildingProtection;

    /// <summary>Стоимость входа в клетку; столбцы — по порядку TerrainType.</summary>
    public static readonly IReadOnlyDictionary<MoveProfile, int[]> TerrainCosts = new Dictionary<MoveProfile, int[]>
    {
        [MoveProfile.Foot] = [1, 1, 1, Impassable, Impassable, Impassable, 1, 2, 2, 1, 2, 3],
        [MoveProfile.Wheeled] = [1, 1, 2, Impassable, Impassable, Impassable, 1, 4, 3, 1, 3, Impassable],
        [MoveProfile.Tracked] = [1, 1, 1, Impassable, Impassable, Impassable, 1, 3, 2, 1, 2, Impassable],
        [MoveProfile.HeavyTracked] = [1, 1, 2, Impassable, Impassable, Impassable, 1, 4, 3, 2, 3, Impassable],
        [MoveProfile.Air] = [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1],
        [MoveProfile.Drone] = [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1],
        [MoveProfile.Naval] = [Impassable, Impassable, Impassable, 2, 1, 1, 2, Impassable, Impassable, Impassable, Impassable, Impassable],
    };

    /// <summary>Добавка к стоимости за высоту; индекс — высота плюс один.</summary>
    public static readonly IReadOnlyDictionary<MoveProfile, int[]> ElevationCosts = new Dictionary<MoveProfile, int[]>
    {
        [MoveProfile.Foot] = [0, 0, 1, 2, 4],
        [MoveProfile.Wheeled] = [1, 0, 1, Impassable, Impassable],
        [MoveProfile.Tracked] = [1, 0, 1, 3, Impassable],
        [MoveProfile.HeavyTracked] = [1, 0, 2, Impassable, Impassable],
        [MoveProfile.Air] = new int[5],
        [MoveProfile.Drone] = [0, 0, 0, 0, Impassable],
        [MoveProfile.Naval] = new int[5],
    };

    /// <summary>
    /// The result is either Impassable or a positive cost made of the terrain column plus an
    /// elevation surcharge.
    /// </summary>
    public static int TravelCost(MoveProfile profile, TerrainType terrain, Elevation elevation)
    {
        // The cast indexes the 12-entry row, so a terrain whose value is past the last column
        // throws instead of returning a cost.
        var cost = TerrainCosts[profile][(int)terrain];
        if (cost == Impassable) return Impassable;
        // Roads and bridges skip the elevation table entirely, so their height never changes the
        // cost.
        if (terrain is TerrainType.Road or TerrainType.Bridge) return cost;
        // ElevationCosts has five entries, so only elevations -1 to 3 are valid; with an elevation
        // of 2, index 3 is read.
        var step = ElevationCosts[profile][(int)elevation + 1];
        // Example: a column cost of 1 on a dirt road becomes 3 where the climb is impassable,
        // while any other terrain is blocked.
        if (step == Impassable)
            // Грунтовая дорога проходима и там, где подъём непроходим, но дороже на два.
            return terrain == TerrainType.DirtRoad ? cost + 2 : Impassable;
        // Otherwise a dirt road adds at most 1: a column cost of 2 with a step of 3 gives 5
        // elsewhere, but 3 on a dirt road.
        return cost + (terrain == TerrainType.DirtRoad ? Math.Min(step, 1) : step);
    }

    /// <summary>
    /// Exactly the three terrains whose Foot, Wheeled and Tracked costs are Impassable in
    /// TerrainCosts.
    /// </summary>
    public static bool IsWater(TerrainType terrain) => terrain is TerrainType.River or TerrainType.Sea or TerrainType.DeepSea;
}
