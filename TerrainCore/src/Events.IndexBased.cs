/*
 * Immutable records, one per kind of game occurrence, all deriving from one abstract base so a
 * single list can hold a mixed sequence of them. Players and units are referred to by integer
 * index and places by HexCoord. Being records, events with equal fields compare equal.
 */
namespace Terrain.Core;

public abstract record GameEvent;

/// <summary>
/// Path is compared by reference under record equality, so two moves along equal but separate path
/// lists are not equal.
/// </summary>
public sealed record UnitMovedEvent(int PlayerIndex, int UnitIndex, HexCoord From, HexCoord To, IReadOnlyList<HexCoord> Path, int Cost) : GameEvent;
public sealed record UnitAttackedEvent(AttackResult Result) : GameEvent;
public sealed record UnitFoundedEvent(int PlayerIndex, int UnitIndex, HexCoord At) : GameEvent;
public sealed record UnitDestroyedEvent(int PlayerIndex, int UnitIndex, HexCoord At) : GameEvent;
public sealed record PlayerEliminatedEvent(int PlayerIndex) : GameEvent;
public sealed record CityCapturedEvent(HexCoord At, int OldOwner, int NewOwner) : GameEvent;
public sealed record CityDevelopedEvent(HexCoord At, CityKind NewKind) : GameEvent;
public sealed record CityUpgradedEvent(HexCoord At, CityKind NewKind) : GameEvent;
public sealed record DepotActivatedEvent(int PlayerIndex, HexCoord At, int Motivation) : GameEvent;
public sealed record BudgetCreditedEvent(int PlayerIndex, int Amount) : GameEvent;
public sealed record TurnChangedEvent(int PlayerIndex, GamePhase Phase, int Round) : GameEvent;
public sealed record GameEndedEvent(Nation Winner) : GameEvent;
