using System.Diagnostics.CodeAnalysis;

namespace Terrain.Core;

/// <summary>A pre-planted mine from authored/generated level data. Owner is required.</summary>
[SuppressMessage("Design", "CA1050:DeclareTypesInNamespaces",
    Justification = "Matches the codebase's record-per-file convention (see MapJson.cs's MapListItem).")]
public sealed record MapMine(int Col, int Row, int Owner);
