/*
 * Pairs a BoneMenu element with an optional target page and item info.
 */
using BoneLib.BoneMenu;

namespace BoneMenuOrganizer;

/// <summary>
/// Target and Info may be null; AiTileRow.Info reads Info from here.
/// </summary>
internal sealed record MenuEntry(Element Element, Page? Target, MenuItemInfo? Info);
