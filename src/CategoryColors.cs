/*
 * Maps names to Unity colors for menu categories and builds category labels. Get looks up a
 * palette entry by its display name, and ForCategory gives fixed colors to known category names;
 * both return a default color instead of failing. CategoryLabel appends a count wrapped in
 * rich-text size and color tags.
 */
using System.Linq;
using Color = UnityEngine.Color;

namespace BoneMenuOrganizer;

internal static class CategoryColors
{
    /// <summary>
    /// Ordered name and color pairs; the first entry is also Get's fallback, so reordering changes
    /// what unknown names resolve to.
    /// </summary>
    internal static readonly (string Name, Color Color)[] Palette =
    {
        ("Cyan",   new Color(0.35f, 0.85f, 1.00f)),
        ("Blue",   new Color(0.40f, 0.62f, 1.00f)),
        ("Mint",   new Color(0.45f, 0.95f, 0.78f)),
        ("Green",  new Color(0.55f, 0.90f, 0.40f)),
        ("Yellow", new Color(1.00f, 0.90f, 0.40f)),
        ("Orange", new Color(1.00f, 0.65f, 0.30f)),
        ("Red",    new Color(1.00f, 0.40f, 0.40f)),
        ("Pink",   new Color(1.00f, 0.55f, 0.80f)),
        ("Purple", new Color(0.78f, 0.60f, 1.00f)),
        ("White",  new Color(0.95f, 0.95f, 0.95f)),
    };

    /// <summary>
    /// Matches names exactly and case-sensitively, so a null, empty or unlisted name yields the
    /// first entry, Cyan.
    /// </summary>
    internal static Color Get(string name)
        => Palette.FirstOrDefault(p => p.Name == name, Palette[0]).Color;

    // Fixed color per known category name, with a neutral fallback.
    internal static Color ForCategory(string name)
    {
        // Exact string match, so "gameplay", a name with a trailing space, or null reaches the
        // last arm.
        return name switch
        {
            "Gameplay"            => new Color(1.00f, 0.80f, 0.34f),
            "Interface & Tools"   => new Color(0.42f, 0.73f, 1.00f),
            "Multiplayer"         => new Color(0.35f, 0.94f, 0.73f),
            "Performance"         => new Color(0.58f, 0.95f, 0.38f),
            "Player & Movement"   => new Color(0.32f, 0.86f, 1.00f),
            "Spawning & Sandbox"  => new Color(0.82f, 0.58f, 1.00f),
            "Visuals"             => new Color(0.65f, 0.69f, 1.00f),
            "Audio"               => new Color(1.00f, 0.53f, 0.76f),
            "Weapons & Combat"    => new Color(1.00f, 0.63f, 0.32f),
            "Other" or "Uncategorized" or "Unknown creator" => new Color(0.87f, 0.89f, 0.91f),
            _ => new Color(0.80f, 0.87f, 0.95f),
        };
    }

    // "Name  N mods" label with inline size/color markup; without counts, the plain name.
    internal static string CategoryLabel(string name, int count, bool showCount)
        => !showCount ? name : $"{name}  <size=80%><color=#D3D8DF>{count} {(count == 1 ? "mod" : "mods")}</color></size>";
}
