/*
 * Carries a build request; the optional Slot defaults to null and is passed to GameEngine.Build
 * unchanged.
 */
namespace Terrain.Core.Ai;

public sealed record BuildCommand(int BuildingId, string TypeId, int? Slot = null)
    : AiCommand;
