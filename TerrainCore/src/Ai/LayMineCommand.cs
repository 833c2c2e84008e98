/*
 * Pairs an engineer with a hex; the executor passes both to GameEngine.LayMine.
 */
namespace Terrain.Core.Ai;

public sealed record LayMineCommand(int EngineerId, HexCoord Hex)
    : AiCommand;
