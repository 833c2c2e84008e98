/*
 * Holds only the engineer id, which the executor forwards to GameEngine.ScanMines.
 */
namespace Terrain.Core.Ai;

public sealed record ScanMinesCommand(int EngineerId)
    : AiCommand;
