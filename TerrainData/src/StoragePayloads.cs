using Terrain.Core;

namespace Terrain.Data;

/// <summary>
/// The stored shape of one player's setup, as kept in a saved game's roster.
/// </summary>
public sealed record StoredPlayerConfig(string Name, string Color, ControllerType Controller,
    long? LlmConfigId = null, long? HumanId = null);

/// <summary>A named human player.</summary>
public sealed record StoredHuman(long Id, string Name);

/// <summary>
/// One saved game. <see cref="Snapshot"/> is the serialized game state,
/// <see cref="Players"/> is the full roster, and <see cref="Interruption"/> is the
/// optional interruption text the game resumes into.
/// </summary>
public sealed record SavedGame(string GameId, string MapId, int Round, DateTime SavedAtUtc,
    string Snapshot, List<StoredPlayerConfig> Players, string? Interruption = null);

/// <summary>One stored language-model opponent configuration.</summary>
public sealed record StoredLlmConfig(long Id, string Name, string Provider, string Url,
    string Model, string Reasoning = "", string Strategy = "",
    string? MoveReasoning = null, bool? Parallel = null);
