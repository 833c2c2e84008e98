/*
 * Immutable records, all derived from the abstract GameEvent, carry the ids, hex positions and
 * values of each thing that happens in play.
 */
using System.Collections.Generic;
using Terrain.Core;

namespace Terrain.Core;

// Base type for all game events
public abstract record GameEvent;

public sealed record UnitMovedEvent(
    int UnitId,
    IReadOnlyList<HexCoord> Path) : GameEvent;

/// <summary>
/// IsCounter tells a counterattack from the attack that started the exchange.
/// </summary>
public sealed record AttackEvent(
    int AttackerId,
    int TargetId,
    HexCoord AttackerHex,
    HexCoord TargetHex,
    UnitClass AttackerClass,
    int Damage,
    int HealthAfter,
    bool IsCounter) : GameEvent;

public sealed record UnitDestroyedEvent(
    int UnitId,
    HexCoord Position) : GameEvent;

/// <summary>
/// RepairerId defaults to null, so callers may leave it out.
/// </summary>
public sealed record UnitRepairedEvent(
    int UnitId,
    HexCoord Position,
    int? RepairerId = null) : GameEvent;

public sealed record BuildingCapturedEvent(
    int BuildingId,
    int? OldOwner,
    int NewOwner) : GameEvent;

public sealed record UnitsTakenOverEvent(
    int BuildingId,
    IReadOnlyList<int> UnitIds,
    int NewOwner) : GameEvent;

public sealed record UnitBuiltEvent(
    int UnitId,
    int BuildingId) : GameEvent;

public sealed record PlayerEliminatedEvent(int PlayerIndex) : GameEvent;
public sealed record BudgetCreditedEvent(int PlayerIndex, int Amount) : GameEvent;
public sealed record TurnChangedEvent(int PlayerIndex, GamePhase Phase, int Round) : GameEvent;
public sealed record GameEndedEvent(Nation Winner) : GameEvent;
