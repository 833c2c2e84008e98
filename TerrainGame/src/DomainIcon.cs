/*
 * Draws a square domain icon inside a control that may not be square. The two static factories
 * decide whether it is a coloured badge or a target icon, and _Draw picks the style from Badge.
 * Textures load once per domain into a shared cache.
 */
using System;
using System.Collections.Generic;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

// A domain's visual mark: its glyph on a badge in the owner's colour, or a flat
// icon in the target buttons, greyed and struck through when not available.
public partial class DomainIcon : Control
{
	public Domain Domain { get; private set; }
	public bool Active { get; private set; } = true;
	public Color? Badge { get; private set; }

	static readonly Dictionary<Domain, Texture2D> Textures = new();

	public static readonly IReadOnlyDictionary<Domain, Color> Colors = new Dictionary<Domain, Color>
	{
		[Domain.Water] = new("#a5d46a"),
		[Domain.Land] = new("#8fd3ff"),
		[Domain.Air] = new("#5aa9ff"),
	};

	public static Texture2D TextureFor(Domain domain)
	{
		if (!Textures.TryGetValue(domain, out var texture))
			Textures[domain] = texture = GD.Load<Texture2D>("res://assets/icons/" + domain.ToString().ToLowerInvariant() + ".svg");
		return texture;
	}

	public static DomainIcon ForBadge(Domain domain, Color owner, float size, string tooltip) =>
		Create(domain, true, owner, size, tooltip);

	public static DomainIcon ForTarget(Domain domain, bool active, float size, string tooltip) =>
		Create(domain, active, null, size, tooltip);

	static DomainIcon Create(Domain domain, bool active, Color? badge, float size, string tooltip) => new()
	{
		Domain = domain,
		Active = active,
		Badge = badge,
		CustomMinimumSize = new Vector2(size, size),
		TooltipText = tooltip,
		SizeFlagsVertical = SizeFlags.ShrinkCenter
	};

	public override void _Draw()
	{
		var side = Mathf.Min(Size.X, Size.Y);
		// Centres the largest square that fits: a 40×24 control gives side 24 and a rect starting
		// at (8, 0).
		var rect = new Rect2((Size - new Vector2(side, side)) / 2f, new Vector2(side, side));
		var center = rect.GetCenter();
		// When Badge is set, Active is never read.
		if (Badge is Color owner)
		{
			DrawCircle(center, side / 2f, owner);
			DrawArc(center, side / 2f - 0.5f, 0f, Mathf.Tau, 32, owner.Lightened(0.35f), 1.2f, true);
			// Shrinks the rect by 22% of side on each edge, so a 24 px badge draws a glyph about
			// 13.4 px wide.
			var glyph = rect.Grow(-side * 0.22f);
			DrawTextureRect(TextureFor(Domain), glyph, false, Godot.Colors.White, false);
			return;
		}

		// The indexer throws for a domain that has no entry in Colors.
		var tint = Active ? Colors[Domain] : new Color(0.55f, 0.58f, 0.62f, 0.35f);
		DrawTextureRect(TextureFor(Domain), rect.Grow(-side * 0.06f), false, tint, false);
		if (Active == false)
			DrawLine(rect.Position + new Vector2(side * 0.12f, side * 0.12f),
				rect.End - new Vector2(side * 0.12f, side * 0.12f),
				new Color("#d26a6a"), Mathf.Max(1.5f, side * 0.08f), true);
	}
}
