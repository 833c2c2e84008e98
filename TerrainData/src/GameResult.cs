using Terrain.Core;

namespace Terrain.Data;

/// <summary>
/// One completed game, as recorded in the statistics database. Players are stored
/// as one line such as "Anna vs Bot" to keep the schema flat and the history queries simple.
/// </summary>
public sealed record GameResult(long Id, DateTime PlayedAtUtc, string MapId, Nation Winner,
    int Rounds, string Players);
