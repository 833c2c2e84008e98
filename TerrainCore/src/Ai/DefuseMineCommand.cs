/*
 * Names the engineer and the hex that the executor hands to GameEngine.DefuseMine.
 */
namespace Terrain.Core.Ai;

public sealed record DefuseMineCommand(int EngineerId, HexCoord Hex)
    : AiCommand;
