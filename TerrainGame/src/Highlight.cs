/*
 * Defines the highlight kinds and the side-panel tabs. A Highlight ties one kind to a set of hexes
 * and can be narrowed to a named part.
 */
using System.Collections.Generic;
using Terrain.Core;

namespace Terrain.Game;

public enum HighlightKind
{
    Reach, Route, AttackRange, HoverRange, Target, Repair, Work, Scan, Selection, Hover,
    Objective, ObjectiveArea,
}

/// An outline over a hex or part. Parts are highlighted alive or destroyed, or both when partially
/// occluded inside a unit's hex.
public class Highlight
{
    public HighlightKind Kind { get; init; }
    /// <summary>
    /// Defaults to an empty set rather than null.
    /// </summary>
    public HashSet<HexCoord> Hexes { get; init; } = [];
    public string? Part { get; init; }      // outline a part instead of a whole unit/stash
    public bool Destroyed { get; init; }    // outline the destroyed-part render instead of the alive one
}

public enum PanelTab { Map, Item, Terrain, Objectives }
