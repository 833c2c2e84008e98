/*
 * One record covers both bridge actions; Destroy picks which one when passed to
 * GameEngine.ChangeBridge.
 */
namespace Terrain.Core.Ai;

public sealed record BridgeCommand(int EngineerId, HexCoord Hex, bool Destroy)
    : AiCommand;
