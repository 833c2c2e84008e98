/*
 * Checks the Localization lookup and its locale tables: switching the language, formatting
 * arguments in that language's culture, falling back to English and then to the key itself, that
 * English defines every key the game code and map data name, and that every language has every key
 * with the same numbered placeholders as English. Localization.Language is static state shared by
 * all tests, so a test that changes it has to set it back. RepoRoot finds the checkout folder so
 * the key test can scan the source files there.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Terrain.Core;
using Xunit;

namespace Terrain.Tests;

public class LocalizationTests
{
    /// <summary>The checkout's root folder, the one that holds Terrain.sln.</summary>
    internal static string RepoRoot()
    {
        // Walks up the parent folders from the test binary folder until one holds Terrain.sln. If
        // none does, root ends as null and the assertion fails the test instead of returning a
        // wrong path.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Terrain.sln"))) root = root.Parent;
        Assert.NotNull(root);
        return root.FullName;
    }

    [Fact]
    public void LooksUpFormatsAndFallsBack()
    {
        // The finally sets the language back to English even when an assertion throws, so later
        // tests do not run in German or in a fallback state.
        try
        {
            Localization.Language = "en";
            Assert.Contains("en", Localization.Languages);
            Assert.Equal("English", Localization.LanguageName("en"));
            Assert.Equal("gb", Localization.LanguageFlag("en"));
            // Arguments are formatted in the language's culture.
            var en = CultureInfo.GetCultureInfo("en");
            // Formatting the raw English text with the en culture must give the same string as T,
            // which shows T uses the current language's culture. The English result therefore
            // contains a decimal point, "1234.5".
            Assert.Equal(string.Format(en, Localization.TextIn("en", "hud.round")!, 1234.5), Localization.T("hud.round", 1234.5));
            Assert.Contains("1234.5", Localization.T("hud.round", 1234.5));
            // Another language answers in its own words and formats in its own culture.
            Localization.Language = "de";
            Assert.Equal("Deutsch", Localization.T("language.name"));
            // The same number in German comes out with a decimal comma, "1234,5", because the
            // culture changed with the language.
            Assert.Contains("1234,5", Localization.T("hud.round", 1234.5));
            // A code with no locale selects English and its culture.
            Localization.Language = "xx";
            Assert.Equal("en", Localization.Language);
            Assert.Equal("en", Localization.Culture.Name);
            Assert.Equal(Localization.TextIn("en", "lobby.new_game"), Localization.T("lobby.new_game"));
            // A key no language defines comes back as itself.
            Assert.Equal("no.such.key", Localization.T("no.such.key"));
            Assert.Equal("no.such.key", Localization.T("no.such.key", 7));
            // An unknown objective id gives the id back as its title but null as its text.
            Assert.Equal("nope", Localization.ObjectiveTitle("nope"));
            Assert.Null(Localization.ObjectiveText("nope"));
            var unit = UnitCatalog.All[0];
            Assert.Equal(Localization.TextIn("en", "unit." + unit.Id), Localization.UnitName(unit));
        }
        finally { Localization.Language = "en"; }
    }

    [Fact]
    public void EnglishHasEveryKeyTheCodeUses()
    {
        var keys = new List<string>();
        // Adds prefix plus the name of each member of enum T. Nation is added three times because
        // each nation needs a name, a team key and an army key.
        void Add<T>(string prefix) where T : struct, Enum => keys.AddRange(Enum.GetNames<T>().Select(n => prefix + n));
        Add<TerrainType>("terrain."); Add<UnitClass>("class."); Add<Domain>("domain."); Add<Elevation>("elevation.");
        Add<BuildingKind>("building."); Add<BuildingType>("building."); Add<ObjectiveGoal>("objective.goal.");
        Add<Nation>("nation."); Add<Nation>("nation.team."); Add<Nation>("nation.army.");
        Add<GamePhase>("hud.phase."); Add<GamePhase>("hud.help."); Add<ControllerType>("controller.");
        keys.AddRange(UnitCatalog.All.Select(u => "unit." + u.Id));
        // Enumerable.Range(1, 5) yields 1 to 5, so these are five title keys.
        keys.AddRange(Enumerable.Range(1, 5).Select(i => $"hud.reasoning.title.{i}"));
        keys.AddRange(["hud.phase.Activity", "reasoning.task.strategy", "reasoning.task.assignments", "reasoning.task.build_orders"]);
        keys.AddRange(MapLibrary.All.Select(m => "map." + m.Id));
        keys.AddRange(MapLibrary.All.SelectMany(m => m.Objectives).SelectMany(o => new[] { $"objective.{o.Key}.title", $"objective.{o.Key}.text" }));
        // Literal keys in the sources: T("…"), both arms of T(c ? "…" : "…"), TextIn(…, "…") and error codes.
        var root = RepoRoot();
        // The first alternative captures T("key") in group 1. It also captures both arms of a
        // conditional, such as T(won ? "a.win" : "a.loss"), in groups 1 and 2, provided the
        // condition has no quote or semicolon. The second alternative captures the second argument
        // of TextIn in group 3. The third captures any "error.…" literal in group 4. A key must
        // start with a lowercase letter and end with a word character.
        var literal = new Regex(@"\bT\(\s*(?:[^;""]*\?\s*)?""([a-z][\w.]*\w)""(?:\s*:\s*""([a-z][\w.]*\w)"")?|TextIn\([^,]+,\s*""([a-z][\w.]*\w)""|""(error\.[a-z_]+)""");
        foreach (var part in new[] { "TerrainCore", "TerrainGame", "TerrainData", "TerrainLicensing" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, part), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in literal.Matches(File.ReadAllText(file)))
                    keys.AddRange(m.Groups.Values.Skip(1).Where(g => g.Success).Select(g => g.Value));
        // Distinct lists a key used in many places only once. A null from TextIn means English
        // lacks the key.
        var missing = keys.Distinct().Where(k => Localization.TextIn("en", k) == null).ToList();
        Assert.True(missing.Count == 0, "Missing in locale.en: " + string.Join(", ", missing));
    }

    [Fact]
    public void EveryLanguageHasEveryKeyWithEnglishPlaceholders()
    {
        // The language list is compared in order, not as a set.
        Assert.Equal(new[] { "en", "de", "uk", "ru", "pt", "pl", "fr", "zh" }, Localization.Languages);
        var holes = new Regex(@"\{(\d+)[^}]*\}");
        // Reduces a text to its distinct placeholder indices, sorted and joined. For example,
        // "{1:N0} of {0}" gives "0,1", so a format suffix or a different order still compares
        // equal.
        string Holes(string text) => string.Join(",", holes.Matches(text).Select(m => m.Groups[1].Value).Distinct().Order());
        // The short-circuit || checks the placeholders only for keys IsComplete accepts. That is
        // why the null-forgiving TextIn results are not dereferenced for a missing entry.
        var wrong = Localization.Keys.Where(k => !Localization.IsComplete(k)
                || Localization.Languages.Any(l => Holes(Localization.TextIn(l, k)!) != Holes(Localization.TextIn("en", k)!)))
            .ToList();
        Assert.True(wrong.Count == 0, "Missing or with other placeholders: " + string.Join(", ", wrong));
        // Every language also needs a non-empty flag code, as English has "gb".
        Assert.All(Localization.Languages, l => Assert.NotEqual("", Localization.LanguageFlag(l)));
    }
}
