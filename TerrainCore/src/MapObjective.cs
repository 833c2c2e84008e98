using System.Diagnostics.CodeAnalysis;

namespace Terrain.Core;

/// <summary>One step in an objective chain: what the player must do, and where.</summary>
[SuppressMessage("Design", "CA1050:DeclareTypesInNamespaces",
    Justification = "Matches the codebase's record-per-file convention (see MapJson.cs's MapListItem).")]
public sealed record ObjectiveStep(ObjectiveGoal Goal, int Col, int Row, int Reward,
    int Radius = 0, Domain? Domain = null)
{
    /// <summary>Column/Row reinterpreted as an offset-coordinate <see cref="HexCoord"/>.</summary>
    public HexCoord Hex => HexCoord.FromOffset(Col, Row);
}

/// <summary>A sequence of <see cref="ObjectiveStep"/>s the player must complete in order.</summary>
[SuppressMessage("Design", "CA1050:DeclareTypesInNamespaces",
    Justification = "Matches the codebase's record-per-file convention (see MapJson.cs's MapListItem).")]
public sealed record MapObjective(string Id, string Key, Nation Nation, List<ObjectiveStep> Steps);
