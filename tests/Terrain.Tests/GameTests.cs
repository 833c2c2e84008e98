using System.Text.RegularExpressions;
using Terrain.Game;
using Xunit;

namespace Terrain.Tests;

/// <summary>
/// The Godot-free pieces of TerrainGame: the Markdown to BBCode conversion the reasoning
/// window shows an LLM player's notes with, and the start that project.godot gives Godot.
/// </summary>
public class GameTests
{
    [Fact]
    public void ProjectStartsMainAsItsMainScene()
    {
        var game = Path.Combine(LocalizationTests.RepoRoot(), "TerrainGame");
        string Res(string path) => Path.Combine(game, path["res://".Length..]);
        var project = File.ReadAllText(Path.Combine(game, "project.godot"));
        // Godot runs no project without a main scene; an autoload of Main beside it would make a second Main.
        Assert.DoesNotContain("[autoload]", project);
        var scene = File.ReadAllText(Res(Regex.Match(project, @"(?m)^run/main_scene=""(res://[^""]+)""").Groups[1].Value));
        var script = Regex.Match(scene, @"\[ext_resource type=""Script"" path=""([^""]+)"" id=""([^""]+)""\]");
        Assert.Equal("res://src/Main.cs", script.Groups[1].Value);
        Assert.Matches(@"\[node name=""Main"" type=""Node""\]\s*script = ExtResource\(""" + Regex.Escape(script.Groups[2].Value) + @"""\)", scene);
        Assert.Contains("public partial class Main : Node", File.ReadAllText(Res(script.Groups[1].Value)));
    }

    [Fact]
    public void MarkdownBecomesBbcode()
    {
        var markdown = "# Plan\n- take the **bridge** at [lb]\n* hold `A1` and [map](m.png)\n> keep _calm_\n---\n```\nraw **x** [y]";
        var lines = MarkdownBbcode.Convert(markdown).Split('\n');
        Assert.Equal("[font_size=26][b][color=#9fd0ff]Plan[/color][/b][/font_size]", lines[0]);
        // A literal bracket is escaped, so it can never open a tag.
        Assert.Equal("• take the [b]bridge[/b] at [lb]lb]", lines[1]);
        Assert.Equal("• hold [code]A1[/code] and map (m.png)", lines[2]);
        Assert.Equal("[color=#9fb3c4][i]▎ keep [i]calm[/i][/i][/color]", lines[3]);
        Assert.Equal("[color=#5d7388]──────────────────────[/color]", lines[4]);
        // Inside a fence Markdown stays literal, and an unclosed fence is closed at the end.
        Assert.Equal("[code]raw **x** [lb]y]", lines[5]);
        Assert.Equal("[/code]", lines[6]);
    }

    [Fact]
    public void PlainTextStaysPlain()
    {
        // Identifiers and lone stars are not emphasis; CRLF line ends are folded.
        Assert.Equal("snake_case and 2 * 3 * 4", MarkdownBbcode.Convert("snake_case and 2 * 3 * 4"));
        Assert.Equal("a\nb", MarkdownBbcode.Convert("a\r\nb"));
    }
}
