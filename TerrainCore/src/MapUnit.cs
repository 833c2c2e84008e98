using System.Diagnostics.CodeAnalysis;

namespace Terrain.Core;

/// <summary>A unit placed on the battlefield from authored/generated level data.</summary>
[SuppressMessage("Design", "CA1050:DeclareTypesInNamespaces",
    Justification = "Matches the codebase's record-per-file convention (see MapJson.cs's MapListItem).")]
public sealed record MapUnit(string TypeId, int Col, int Row, int Owner);
