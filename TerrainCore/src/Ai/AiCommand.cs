/*
 * Orders carry integer unit ids, plus a destination hex for a move, rather than unit objects, and
 * as records they compare by value, so two identical orders are equal.
 */
namespace Terrain.Core.Ai;

/// <summary>
/// What the AI may ask the game to do. Orders, never mutations: the AI proposes a
/// command and the existing rules apply it, so every proposed turn is a legal turn.
/// </summary>
public abstract record AiCommand;

public sealed record MoveCommand(int UnitId, HexCoord Destination) : AiCommand;

public sealed record AttackCommand(int AttackerId, int TargetId) : AiCommand;

public sealed record RepairSelfCommand(int UnitId) : AiCommand;

public sealed record RepairOtherCommand(int EngineerId, int TargetId) : AiCommand;
