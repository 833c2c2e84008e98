/*
 * Defines the fixed value sets the game core works with: the two sides, unit classes with their
 * domains and movement profiles, terrain, elevation and buildings, turn phases and activity kinds,
 * objectives, plan and execution states, and who controls or plans a side.
 */
using System;

namespace Terrain.Core;

public enum Nation
{
    Ukraine,
    Russia
}

public enum UnitClass
{
    Infantry,
    JeepInfantry,
    Engineer,
    Tank,
    Artillery,
    RocketArtillery,
    AntiAir,
    Helicopter,
    Plane,
    Drone,
    Ship,
    SeaDrone,
    Transport,
    Sniper,
    NavalMine
}

public enum Domain
{
    Land,
    Air,
    Water
}

public enum GamePhase
{
    Movement,
    Action
}

public enum ActivityType
{
    Order,
    Build
}

public enum ActivityKind
{
    Move,
    Attack,
    RepairSelf,
    RepairOther,
    LayMine,
    DefuseMine,
    ScanMines,
    DemolishBridge,
    RepairBridge,
    Build
}

public enum TerrainType
{
    Road,
    DirtRoad,
    Meadow,
    River,
    Sea,
    DeepSea,
    Bridge,
    Forest,
    Scrub,
    City,
    SandDesert,
    Moor
}

public enum MoveProfile
{
    Foot,
    Wheeled,
    Tracked,
    HeavyTracked,
    Air,
    Drone,
    Naval
}

public enum ControllerType
{
    Human,
    SimpleAi,
    LlmAi
}

/// <summary>
/// Each member is a distinct bit, so one value can hold several domains at once. All is 7, the
/// union of Land (1), Air (2) and Water (4), and None (0) means no domain.
/// </summary>
[Flags]
public enum TargetDomains
{
    None = 0,
    Land = 1,
    Air = 2,
    Water = 4,
    All = Land | Air | Water
}

public enum ExecutionStatus
{
    Pending,
    Executing,
    Success,
    Failed,
    Cancelled
}

/// <summary>
/// Hollow is set explicitly to -1 so it sits below Flat (0), and each step up adds one. Cast to
/// int, levels compare and subtract directly: Mountain minus Hollow is 3.
/// </summary>
public enum Elevation
{
    Hollow = -1,
    Flat = 0,
    Hill = 1,
    Mountain = 2,
    HighMountain = 3,
}

public enum BuildingType
{
    Factory,
    Headquarters,
    Depot
}

public enum BuildingKind
{
    Factory,
    AirYard,
    Shipyard,
    Depot,
    Harbor,
    Airport,
    Headquarters
}

public enum ObjectiveGoal
{
    Capture,
    Occupy,
    RepairBridge,
    DestroyBridge,
    Secure,
    ClearMines
}

public enum PlanStatus
{
    Planning,
    Confirmed,
    Processed
}

public enum PlannerKind
{
    SimpleAi,
    Human,
    ExclusiveLlm,
    ParallelLlm
}
