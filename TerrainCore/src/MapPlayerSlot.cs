using System.Diagnostics.CodeAnalysis;

namespace Terrain.Core;

/// <summary>A playable spawn position: which nation, starting budget, and display defaults.</summary>
[SuppressMessage("Design", "CA1050:DeclareTypesInNamespaces",
    Justification = "Matches the codebase's record-per-file convention (see MapJson.cs's MapListItem).")]
public sealed record MapPlayerSlot(int Index, Nation Nation, int StartBudget,
    string DefaultColor, string DefaultName);
