/*
 * Looks up a unit's photo and credit by type id, loading credits.json once on first use and
 * caching every lookup result, null included, so later calls skip the file checks. Credits() lists
 * all entries from the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Terrain.Game;

/// <summary>A unit photo with its source/licence credit (see credits.json).</summary>
public sealed record UnitPhoto(Texture2D Texture, string Artist, string License, string Page,
    bool IsStamp);

/// <summary>
/// Unit photos loaded from the units asset folder, each with the credit
/// listed for it in credits.json.
/// </summary>
public static class UnitPhotos
{
    private static readonly Dictionary<string, UnitPhoto> Cache = new();
    private const string Folder = "res://assets/units/";
    private static Dictionary<string, Credit> _credits;

    /// <summary>The photo of this unit type, or null when there isn't one.</summary>
    public static UnitPhoto For(string unitTypeId)
    {
        if (Cache.TryGetValue(unitTypeId, out var cached)) return cached;
        _credits ??= LoadCredits();
        UnitPhoto photo = null;
        string path = Folder + unitTypeId + ".jpg";
        // Both a credit entry and the .jpg are required, and IsStamp is set only when Kind is
        // exactly "stamp".
        if (_credits.TryGetValue(unitTypeId, out var c) && ResourceLoader.Exists(path))
            photo = new UnitPhoto(GD.Load<Texture2D>(path), c.Artist, c.License, c.Page,
                c.Kind == "stamp");
        Cache[unitTypeId] = photo;
        return photo;
    }

    /// <summary>(unit, file, artist, licence) of every credited photo, sorted by unit.</summary>
    public static IReadOnlyList<(string, string, string, string)> Credits()
    {
        _credits ??= LoadCredits();
        // Strips the "File:" prefix, so "File:Tank.jpg" becomes "Tank.jpg".
        return _credits.OrderBy(c => c.Key)
            .Select(c => (c.Key, c.Value.File.Replace("File:", ""),
                c.Value.Artist, c.Value.License)).ToList();
    }

    private sealed record Credit(string File, string Page, string Artist,
        string License, string LicenseUrl, string Kind);
    private static Dictionary<string, Credit> LoadCredits()
    {
        using var f = Godot.FileAccess.Open(Folder + "credits.json",
            Godot.FileAccess.ModeFlags.Read);
        // Without a credits file the table is empty, so no unit has a photo.
        if (f == null) return new Dictionary<string, Credit>();
        // Case-insensitive names let keys such as "artist" fill the record, and a JSON null also
        // falls back to an empty table.
        return JsonSerializer.Deserialize<Dictionary<string, Credit>>(f.GetAsText(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new Dictionary<string, Credit>();
    }
}
