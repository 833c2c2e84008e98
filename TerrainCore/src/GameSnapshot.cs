/*
 * Holds a whole game as one record that round-trips through System.Text.Json with default options,
 * and reads a player's notebook as if the untouched placeholder were absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Terrain.Core;

public sealed record PlayerSnapshot(int Budget, bool Eliminated, int Kills, int Losses, int Captures);

/// <summary>
/// The entire game in one transferable value, serialized as JSON.
/// </summary>
public sealed record GameSnapshot
{
    /// <summary>
    /// These members are required, so JSON lacking any of them throws a JsonException instead of
    /// giving a partial game.
    /// </summary>
    public required string MapId { get; init; }
    public required int Round { get; init; }
    public required GamePhase Phase { get; init; }
    public required List<int> Order { get; init; }
    public required int TurnIndex { get; init; }
    public required int NextUnitId { get; init; }
    public required List<PlayerSnapshot> Players { get; init; }
    public required List<UnitSnapshot> Units { get; init; }
    public required List<BuildingSnapshot> Buildings { get; init; }
    /// <summary>
    /// These optional members are not required, so JSON without them leaves them null, or zero for
    /// NextMineId.
    /// </summary>
    public List<HexSnapshot> DestroyedBridges { get; init; }
    public List<MineSnapshot> Mines { get; init; }
    public int NextMineId { get; init; }
    public Dictionary<int, string> Notebooks { get; init; }
    public GameStatistics Statistics { get; init; }
    public Dictionary<string, int> ObjectiveProgress { get; init; }
    public List<SavedPlan> PendingPlans { get; init; }

    public string? NotebookOf(int player)
    {
        // A null Notebooks dictionary and a player with no entry both give null.
        string? text = Notebooks?.GetValueOrDefault(player);
        // The placeholder must match exactly, so any edit, even to whitespace, counts as a real
        // strategy.
        return text == "No strategy yet. Write your first one." ? null : text;
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Deserialize returns null for the JSON literal null, which becomes an InvalidDataException.
    /// </summary>
    public static GameSnapshot FromJson(string json) =>
        JsonSerializer.Deserialize<GameSnapshot>(json) ?? throw new InvalidDataException("Empty saved game.");
}
