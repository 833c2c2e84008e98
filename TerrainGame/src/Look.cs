/*
 * Builds one shared Godot theme for the game's UI from a fixed palette and a few style box
 * factories. BuildTheme first chains the optional Chinese font into the engine's built-in fonts.
 * It then creates a Theme and registers style boxes, colours, icons and constants for each control
 * type, mostly through PanelBox, InsetBox and ButtonBox. Each builder call returns a new
 * StyleBoxFlat, so a caller can adjust one result, as the title bar does, without touching the
 * others. The palette fields are static readonly and shared by every builder, so changing one
 * recolours every surface that reads it.
 */
using Godot;

namespace Terrain.Game;

/// <summary>
/// Visual design system: a dark slate "glacier terminal" palette with amber as the
/// hot accent. Every UI surface picks these up through the global <see cref="BuildTheme"/>,
/// so the menus, dialogs and the in-game HUD all share one consistent look.
/// </summary>
public static partial class Look
{
    // --- Palette -------------------------------------------------------------

    public static readonly Color Page = new("#0a0e13");
    /// <summary>
    /// Panel is given as floats with alpha 0.97, so content behind a panel shows through faintly;
    /// the six-digit hex colours around it are fully opaque.
    /// </summary>
    public static readonly Color Panel = new(0.062f, 0.082f, 0.105f, 0.97f);
    public static readonly Color PanelRaised = new("#141c25");
    public static readonly Color Inset = new("#070a0e");
    public static readonly Color Line = new("#223040");
    public static readonly Color LineBright = new("#3a5064");

    public static readonly Color Text = new("#e6edf3");
    public static readonly Color TextMuted = new("#8a9bab");
    public static readonly Color TextDim = new("#5d6f80");

    public static readonly Color Amber = new("#f0b429");
    public static readonly Color AmberSoft = new("#f6cf6b");
    public static readonly Color Cyan = new("#5fd3ff");
    public static readonly Color CyanSoft = new("#9fe3ff");
    public static readonly Color Danger = new("#ff6b57");
    public static readonly Color Good = new("#5ee38f");
    public static readonly Color Warning = new("#ffb347");

    /// <summary>
    /// Every builder here rounds its corners with this radius, so changing it reshapes panels,
    /// insets, glow boxes and buttons together.
    /// </summary>
    public const int CornerRadius = 4;
    /// <summary>
    /// ButtonBox uses this as the alpha of the cyan border on a hovered non-primary button.
    /// </summary>
    public const float TransparentPanelAlpha = 0.70f;
    public const float TransparentReasoningAlpha = 0.55f;

    // A Simplified-Chinese subset of Noto Sans SC, used as a fallback font.
    // Godot's default font has no CJK glyphs, which renders such labels as
    // boxes. Falling back to it keeps the default look for Latin text.
    public static Font? CjkFont { get; } = Godot.ResourceLoader.Exists("res://assets/fonts/NotoSansSC-subset.otf") ? GD.Load<Font>("res://assets/fonts/NotoSansSC-subset.otf") : null;

    // --- Style builders ------------------------------------------------------

    public static StyleBoxFlat PanelBox(bool raised = false, int margin = 14)
    {
        // Vertical padding is three quarters of the horizontal padding: the default margin of 14
        // gives 14 on the sides and 10.5 on top and bottom, and margin 6 gives 6 and 4.5.
        var box = new StyleBoxFlat
        {
            BgColor = raised ? PanelRaised : Panel,
            BorderColor = Line,
            ContentMarginLeft = margin,
            ContentMarginRight = margin,
            ContentMarginTop = margin * 0.75f,
            ContentMarginBottom = margin * 0.75f,
            ShadowColor = new Color(0, 0, 0, 0.45f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0, 4),
        };
        // The border colour is set in the initializer, but the width must be set here; with no
        // width the border would not draw.
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(CornerRadius);
        return box;
    }

    public static StyleBoxFlat InsetBox(Color? border = null)
    {
        // With no border argument the box uses the normal Line colour; the theme passes a tinted
        // colour for the focused and read-only states of text fields.
        var box = new StyleBoxFlat { BgColor = Inset, BorderColor = border ?? Line, ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 8 };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(CornerRadius);
        return box;
    }

    public static StyleBoxFlat GlowBox(Color accent, Color background, int width = 2)
    {
        // The left padding of 18 is wider than the right padding of 12. The shadow reuses the
        // accent colour at alpha 0.28, so the glow always matches the border.
        var box = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = accent,
            ContentMarginLeft = 18,
            ContentMarginRight = 12,
            ContentMarginTop = 10,
            ContentMarginBottom = 10,
            ShadowColor = accent with { A = 0.28f },
            ShadowSize = 8,
        };
        box.SetBorderWidthAll(width);
        box.SetCornerRadiusAll(CornerRadius);
        return box;
    }

    public enum ButtonState { Normal, Hover, Pressed, Disabled }

    public static StyleBoxFlat ButtonBox(ButtonState state, bool primary = false)
    {
        // Each case yields background, border, fallback drop-line colour and glow alpha. A pressed
        // button swaps its border and drop-line colours and has no glow, so it looks pushed in.
        // The final arm only catches values outside the four named states and styles them like a
        // pressed primary button.
        var (bg, border, shadow, shadowAlpha) = (primary, state) switch
        {
            (true, ButtonState.Normal) => (new Color("#5a4210"), AmberSoft, new Color("#2a1e06"), 0.12f),
            (true, ButtonState.Hover) => (new Color("#7a5a16"), new Color("#ffe39a"), new Color("#2a1e06"), 0.35f),
            (true, ButtonState.Pressed) => (new Color("#3e2d0b"), new Color("#2a1e06"), AmberSoft, 0.0f),
            (true, ButtonState.Disabled) => (new Color("#3a3422"), new Color("#5d5232"), new Color("#1a1608"), 0.0f),
            (false, ButtonState.Normal) => (new Color("#1b2733"), new Color("#2f4356"), new Color("#0d141b"), 0.0f),
            (false, ButtonState.Hover) => (new Color("#24364a"), Cyan with { A = TransparentPanelAlpha }, new Color("#0d141b"), 0.25f),
            (false, ButtonState.Pressed) => (new Color("#121b24"), new Color("#0d141b"), new Color("#2f4356"), 0.0f),
            (false, ButtonState.Disabled) => (new Color("#151b21"), new Color("#1d252c"), new Color("#0f1418"), 0.0f),
            _ => (new Color("#3e2d0b"), new Color("#2a1e06"), AmberSoft, 0.0f),
        };
        // The bottom border is 2 pixels against 1 on the other sides, which gives the bevel. The
        // glow is amber for primary buttons and cyan otherwise, and a glow alpha of 0 also sets
        // the glow size to 0; for example, a hovered primary button gets an amber glow at 0.35
        // with size 8.
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            ContentMarginLeft = 14,
            ContentMarginRight = 14,
            ContentMarginTop = 7,
            ContentMarginBottom = 7,
            BorderWidthTop = 1,
            BorderWidthBottom = 2,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderColor = border,
            ShadowColor = (primary ? Amber : Cyan) with { A = shadowAlpha },
            ShadowSize = shadowAlpha > 0.0f ? 8 : 0,
        };
        // Disabled buttons skip this step and stay flat. Example: a normal non-primary button has
        // glow alpha 0, so it ends with a 1-pixel shadow in its drop-line colour at alpha 0.9,
        // offset one pixel down.
        if (shadowAlpha == 0.0f && state != ButtonState.Disabled)
        {
            // a faint drop line so flat buttons still read as physical
            box.ShadowColor = shadow with { A = 0.9f };
            box.ShadowSize = 1;
            box.ShadowOffset = new Vector2(0, 1);
        }
        box.SetCornerRadiusAll(CornerRadius);

        return box;
    }

    // --- Theme ---------------------------------------------------------------

    public static Theme BuildTheme()
    {
        // Runs before any styling so that every label drawn with the built-in fonts can already
        // fall back to the Chinese glyphs.
        InstallCjkFallback();
        var theme = new Theme { DefaultFontSize = 17 };

        theme.SetStylebox("panel", "PanelContainer", PanelBox());
        theme.SetStylebox("panel", "PopupPanel", PanelBox(raised: true));

        // Labels & text
        theme.SetColor("font_color", "Label", Text);
        theme.SetColor("font_color", "Button", Text);
        theme.SetColor("font_hover_color", "Button", Colors.White);
        theme.SetColor("font_pressed_color", "Button", AmberSoft);
        theme.SetColor("font_disabled_color", "Button", TextDim);

        // Buttons — beveled with an inset border
        theme.SetStylebox("normal", "Button", ButtonBox(ButtonState.Normal));
        theme.SetStylebox("hover", "Button", ButtonBox(ButtonState.Hover));
        theme.SetStylebox("pressed", "Button", ButtonBox(ButtonState.Pressed));
        theme.SetStylebox("disabled", "Button", ButtonBox(ButtonState.Disabled));
        // An empty focus box removes the default focus outline drawn over buttons.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());

        // These two dropdown-style controls get the same boxes and font colours as Button, so they
        // look the same; they get no pressed or disabled font colour here.
        foreach (var optionButtonType in new[] { "OptionButton", "MenuButton" })
        {
            theme.SetStylebox("normal", optionButtonType, ButtonBox(ButtonState.Normal));
            theme.SetStylebox("hover", optionButtonType, ButtonBox(ButtonState.Hover));
            theme.SetStylebox("pressed", optionButtonType, ButtonBox(ButtonState.Pressed));
            theme.SetStylebox("disabled", optionButtonType, ButtonBox(ButtonState.Disabled));
            theme.SetStylebox("focus", optionButtonType, new StyleBoxEmpty());
            theme.SetColor("font_color", optionButtonType, Text);
            theme.SetColor("font_hover_color", optionButtonType, Colors.White);
        }

        // Text fields
        foreach (var fieldType in new[] { "LineEdit", "TextEdit" })
        {
            theme.SetStylebox("normal", fieldType, InsetBox());
            // The focused field gets a cyan border at 0.8 alpha, and a read-only field gets a
            // half-faded Line border, so both states stand apart from the normal inset.
            theme.SetStylebox("focus", fieldType, InsetBox(Cyan with { A = 0.8f }));
            theme.SetStylebox("read_only", fieldType, InsetBox(Line with { A = 0.5f }));
            theme.SetColor("font_color", fieldType, Text);
            theme.SetColor("font_placeholder_color", fieldType, TextDim);
            theme.SetColor("caret_color", fieldType, Amber);
        }

        // Checkboxes — empty styleboxes with custom checked / unchecked icons.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
        {
            // Each state gets its own empty box with small margins, so no frame is drawn and only
            // the icons set below show the checkbox state.
            theme.SetStylebox(state, "CheckBox", new StyleBoxEmpty { ContentMarginLeft = 2, ContentMarginRight = 4, ContentMarginTop = 4, ContentMarginBottom = 4 });
        }
        theme.SetIcon("unchecked", "CheckBox", CheckIcon(false));
        theme.SetIcon("checked", "CheckBox", CheckIcon(true));
        theme.SetColor("font_color", "CheckBox", Text);
        theme.SetColor("font_hover_color", "CheckBox", Colors.White);
        theme.SetColor("font_pressed_color", "CheckBox", Text);
        theme.SetColor("font_hover_pressed_color", "CheckBox", Colors.White);
        theme.SetConstant("h_separation", "CheckBox", 8);

        // Dialogs
        theme.SetStylebox("panel", "AcceptDialog", PanelBox(raised: true));

        // Window title bar look (rarely shown, but keeps dialogs cohesive)
        var titleBar = PanelBox(raised: true, margin: 6);
        titleBar.BorderColor = LineBright;
        // Expand margins draw the box outside the window's content rect; 28 on top leaves room for
        // the title strip, and 2 on the other sides adds a thin frame.
        titleBar.ExpandMarginTop = 28f; // native title strip room
        titleBar.ExpandMarginLeft = titleBar.ExpandMarginRight = titleBar.ExpandMarginBottom = 2f;
        // The same box serves the focused and unfocused border, so a window does not change look
        // when it loses focus.
        theme.SetStylebox("embedded_border", "Window", titleBar);
        theme.SetStylebox("embedded_unfocused_border", "Window", titleBar);
        theme.SetColor("title_color", "Window", AmberSoft);

        theme.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        theme.SetColor("default_color", "RichTextLabel", Text);

        // PopupMenu (used by some dropdown-style menus)
        var popup = PanelBox(raised: true, margin: 6);
        theme.SetStylebox("panel", "PopupMenu", popup);
        // Hovered menu items reuse the inset style with an amber border at 0.6 alpha, paired with
        // the AmberSoft hover font colour below.
        theme.SetStylebox("hover", "PopupMenu", InsetBox(Amber with { A = 0.6f }));
        theme.SetColor("font_color", "PopupMenu", Text);
        theme.SetColor("font_hover_color", "PopupMenu", AmberSoft);

        // Slider
        var sliderTrack = new StyleBoxFlat { BgColor = new Color("#1b2733"), ContentMarginTop = 3, ContentMarginBottom = 3 };
        sliderTrack.SetCornerRadiusAll(3);
        theme.SetStylebox("slider", "HSlider", sliderTrack);
        var sliderGrab = new StyleBoxFlat { BgColor = Amber, ContentMarginTop = 3, ContentMarginBottom = 3 };
        sliderGrab.SetCornerRadiusAll(3);
        theme.SetStylebox("grabber_area", "HSlider", sliderGrab);
        // One grabber box serves both the normal and highlighted states, so the filled part of the
        // slider stays amber under the pointer.
        theme.SetStylebox("grabber_area_highlight", "HSlider", sliderGrab);

        // Separators
        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine { Color = Line, Thickness = 1 });

        return theme;
    }

    /// <summary>
    /// The checkbox icon, painted in code as an 18-pixel square with cut corners: an inset field
    /// with a bright line border when unchecked, and an amber field with a dark tick when checked.
    /// </summary>
    public static Texture2D CheckIcon(bool on)
    {
        const int size = 18;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool edgeX = x is 0 or size - 1, edgeY = y is 0 or size - 1;
                // The four corner pixels stay transparent, which rounds the square slightly.
                if (edgeX && edgeY) continue;
                image.SetPixel(x, y, on ? Amber : edgeX || edgeY ? LineBright : Inset);
            }
        if (on)
        {
            // The tick runs from (4,9) down to (7,12) and up to (13,5), drawn two pixels thick.
            void Stroke(Vector2 from, Vector2 to)
            {
                int steps = (int)from.DistanceTo(to) * 2;
                for (int i = 0; i <= steps; i++)
                {
                    var p = from.Lerp(to, (float)i / steps);
                    image.SetPixel((int)p.X, (int)p.Y, Page);
                    image.SetPixel((int)p.X, (int)p.Y + 1, Page);
                }
            }
            Stroke(new Vector2(4, 9), new Vector2(7, 12));
            Stroke(new Vector2(7, 12), new Vector2(13, 5));
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Chain the Simplified-Chinese subset into the built-in fonts as a fallback.
    /// Called when the Look theme is built.
    /// </summary>
    public static void InstallCjkFallback()
    {
        // If the subset font asset does not exist, CjkFont is null and no font is touched.
        if (CjkFont is null) return;
        // Both engine fonts are patched, the global fallback font and the default theme's font,
        // because a control may draw with either one.
        foreach (var font in new[] { ThemeDB.FallbackFont, ThemeDB.GetDefaultTheme().DefaultFont })
        {
            // The Contains check keeps repeated BuildTheme calls from adding the same fallback
            // twice. A null font in the pair is skipped.
            if (font is not null && !font.Fallbacks.Contains(CjkFont))
            {
                // The existing fallbacks are copied first, so they keep their order and are still
                // tried before the Chinese font. The new list is then assigned back to the font.
                var fallbacks = new Godot.Collections.Array<Font>();
                foreach (var existing in font.Fallbacks) fallbacks.Add(existing);
                fallbacks.Add(CjkFont);
                font.Fallbacks = fallbacks;
            }
        }
    }
}
