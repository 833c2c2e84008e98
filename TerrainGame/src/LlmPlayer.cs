using Terrain.Core.Ai;

namespace Terrain.Game;

/// <summary>
/// One AI player's complete configuration: model settings, display label and
/// an optional strategy.
/// </summary>
public sealed record LlmPlayer(LlmSettings Settings, string Label, string Strategy = "");
