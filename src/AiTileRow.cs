using UnityEngine;

namespace BoneMenuOrganizer;

/// <summary>
/// Source may be null, which also makes Info null; Count is zero unless given.
/// </summary>
internal sealed record AiTileRow(
    BoneLib.BoneMenu.Element Element,
    string                    Title,
    Color                     Accent,
    MenuEntry?                Source,
    bool                      IsCategory,
    int                       Count = 0)
{
    // Convenience for the apply path so call sites don't thread MenuItemInfo? around.
    internal MenuItemInfo? Info => Source?.Info;
}
