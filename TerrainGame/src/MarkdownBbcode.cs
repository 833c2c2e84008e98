/*
 * Turns Markdown into RichTextLabel BBCode line by line. Convert sorts each line into a fence,
 * code body, heading, rule, bullet, quote or plain text. Every non-fence line goes through Escape
 * before Inline rewrites its spans. Because escaping comes first, the later patterns see '[' as
 * '[lb]', which is why the link pattern matches that token. The only state carried from one line
 * to the next is whether a fence is open.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Terrain.Game
{
    // Minimal Markdown -> Godot RichTextLabel BBCode converter. RichTextLabel
    // understands BBCode rather than Markdown, so notes would otherwise show
    // raw syntax: # headings, **bold** and `code` fences. Handles ATX headings,
    // horizontal rules, bold, italic, inline code, [links](url), bullet lists,
    // quotes and fenced code blocks. Text is BBCode-escaped first, so [label]
    // text cannot be mistaken for a tag.
    public static partial class MarkdownBbcode
    {
        private const string Accent = "#9fd0ff";

        // Heading font sizes for h1 to h6.
        private static readonly int[] HeadingSizes = { 26, 22, 19, 17, 16, 16 };

        public static string Convert(string markdown)
        {
            var output = new StringBuilder();
            bool inCode = false;
            // Code lines keep their raw text rather than the trimmed line, so CRLF is folded first
            // or each of them would carry a stray '\r'.
            foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd();
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    // The opening [code] gets no newline, so the first code line follows it
                    // directly. Any text after the backticks on a fence line is dropped.
                    output.Append(inCode ? "[/code]\n" : "[code]");
                    inCode = !inCode;
                    continue;
                }
                // Raw text keeps trailing spaces, and skipping Inline keeps Markdown literal
                // inside fences. Escaping still applies, so '[' cannot open a tag.
                if (inCode) { output.Append(Escape(raw)).Append('\n'); continue; }

                var heading = HeadingPattern().Match(line);
                if (heading.Success)
                {
                    int level = heading.Groups[1].Length;
                    output.Append($"[font_size={HeadingSizes[level - 1]}][b]"
                        + $"[color={Accent}]{Inline(Escape(heading.Groups[2].Value))}[/color]"
                        + "[/b][/font_size]\n");
                    continue;
                }
                // Tested before bullets, since '* * *' would also match the bullet pattern.
                if (RulePattern().IsMatch(line))
                {
                    output.Append("[color=#5d7388]──────────────────────[/color]\n");
                    continue;
                }
                var bullet = BulletPattern().Match(line);
                if (bullet.Success)
                {
                    output.Append(new string(' ', bullet.Groups[1].Length)).Append("• ")
                        .Append(Inline(Escape(bullet.Groups[2].Value))).Append('\n');
                    continue;
                }
                var quote = QuotePattern().Match(line);
                if (quote.Success)
                {
                    output.Append("[color=#9fb3c4][i]▎ ")
                        .Append(Inline(Escape(quote.Groups[1].Value)))
                        .Append("[/i][/color]\n");
                    continue;
                }
                output.Append(Inline(Escape(line))).Append('\n');
            }
            // Closes an unterminated fence so no [code] tag is left open.
            if (inCode) output.Append("[/code]");
            return output.ToString().TrimEnd('\n');
        }

        // A literal '[' would open a BBCode tag, so escape it into the '[lb]'
        // token RichTextLabel renders as a bracket.
        private static string Escape(string text) => text.Replace("[", "[lb]");

        private static string Inline(string text)
        {
            // '[map](m.png)' arrives escaped as '[lb]map](m.png)' and becomes 'map (m.png)'. Only
            // the opening bracket was escaped, so the ']' still matches literally.
            text = LinkPattern().Replace(text, "$1 ($2)");
            text = CodePattern().Replace(text, "[code]$1[/code]");
            // Bold runs before italics so '**' pairs are gone before a lone '*' is tried. Only one
            // alternative takes part in a match, so '$1$2' yields that alternative's text.
            text = BoldPattern().Replace(text, "[b]$1$2[/b]");
            // A '(?=\S)' / '(?<=\S)' boundary around each delimiter stops list
            // bullets ("* **A**" - content starting with a space), snake_case
            // identifiers and literal "*" from being treated as emphasis.
            text = ItalicStarPattern().Replace(text, "[i]$1[/i]");
            text = ItalicUnderscorePattern().Replace(text, "[i]$1[/i]");
            return text;
        }

        [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
        private static partial Regex HeadingPattern();
        [GeneratedRegex(@"^\s*([-*_])(\s*\1){2,}\s*$")]
        private static partial Regex RulePattern();
        [GeneratedRegex(@"^(\s*)[-*+]\s+(.*)$")]
        private static partial Regex BulletPattern();
        [GeneratedRegex(@"^>\s?(.*)$")]
        private static partial Regex QuotePattern();
        [GeneratedRegex(@"\[lb\]([^\]]+)\]\(([^)\s]+)\)")]
        private static partial Regex LinkPattern();
        [GeneratedRegex(@"`([^`]+)`")]
        private static partial Regex CodePattern();
        [GeneratedRegex(@"\*\*(?=\S)(.+?)(?<=\S)\*\*|__(?=\S)(.+?)(?<=\S)__")]
        private static partial Regex BoldPattern();
        [GeneratedRegex(@"(?<![*\w])\*(?=[^\s*])(.+?)(?<=[^\s*])\*(?![*\w])")]
        private static partial Regex ItalicStarPattern();
        [GeneratedRegex(@"(?<![_\w])_(?=[^\s_])(.+?)(?<=[^\s_])_(?![_\w])")]
        private static partial Regex ItalicUnderscorePattern();
    }
}
