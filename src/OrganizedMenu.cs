/*
 * Builds a regrouped copy of the BoneMenu tree and moves between its pages. Capture walks an
 * existing menu root and turns each element into a MenuEntry, reusing earlier entries and finding
 * each element's owning mod. The constructor then builds a new Root from those entries, grouping
 * them either by a saved custom order or by category or creator. It records every page link it
 * creates, which page it made, and each original page's new parent. The navigation methods rely on
 * that state to save or restore a location by page names and page number, and Dispose detaches the
 * links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Element = BoneLib.BoneMenu.Element;

namespace BoneMenuOrganizer;

internal sealed class OrganizedMenu : IDisposable
{
    private static readonly Color Accent = new(0.35f, 0.85f, 1f);
    /// <summary>
    /// Every page link this instance creates, in creation order. AddPage's callers read the link
    /// just made with _aliases.Last(), so no other link may be added between those two steps.
    /// </summary>
    private readonly List<PageLinkElement> _aliases = new();
    /// <summary>
    /// Maps each original target page to the organizer page holding its link. TryAdd keeps the
    /// first parent if a target is linked twice.
    /// </summary>
    private readonly Dictionary<Page, Page> _parents = new();
    /// <summary>
    /// Logical pages owned by this menu. Contains and OpenLocation search only these.
    /// </summary>
    private readonly HashSet<Page> _pages = new();
    /// <summary>
    /// Element capacity for each folder page: the card page size in Ai mode and 10 otherwise.
    /// Elements beyond it go onto the page's IndexPages.
    /// </summary>
    private readonly int _folderPageCapacity;
    internal List<string> CustomOrder { get; } = new();
    /// <summary>
    /// Maps each custom-mode top-level row to the mod key it stands for. OpenCustomMod uses it to
    /// find the row again.
    /// </summary>
    internal Dictionary<Element, string> CustomRows { get; } = new();
    internal Dictionary<string, Page> CustomLists { get; } = new();
    internal Dictionary<string, List<string>> CustomListOrders { get; } = new();
    /// <summary>
    /// Tile data keyed by row. Most rows use Add, which throws on a duplicate element, but rows for
    /// elements moved in directly use the indexer and overwrite.
    /// </summary>
    internal Dictionary<Element, AiTileRow> AiTiles { get; } = new();

    public OrganizedMenu(Page originalRoot, IReadOnlyList<MenuEntry> entries, OrganizerSettings settings)
    {
        var cardsPerPage = OrganizerLogic.CardPageSize(settings.CardsPerPage);
        _folderPageCapacity = settings.Mode == LayoutMode.Ai ? cardsPerPage : 10;
        Root = new Page(originalRoot.Name, originalRoot.Color,
            settings.Mode == LayoutMode.Ai ? cardsPerPage :
            settings.Mode == LayoutMode.Custom ? 10 : 0);
        Root.BackgroundOpacity = 0.98f;
        _pages.Add(Root);

        if (settings.Mode == LayoutMode.Custom)
        {
            // The custom branch orders entries by their mod key, puts each key into a category
            // page, and returns early, so the category/creator grouping below never runs in this
            // mode.
            CustomOrder = OrganizerLogic.CustomKeys(entries.Select(e => e.Info), settings.CustomOrder);
            // Groups entries case-insensitively under the same ModKey that produced CustomOrder,
            // so the lookup by key below matches regardless of case.
            var itemsByKey = entries.GroupBy(e => OrganizerLogic.ModKey(e.Info),
                StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

            foreach (var category in settings.CustomCategories)
                CustomLists[category.Id] = AddPage(Root, category.Name, CategoryColors.Get(category.ColorName));
            // The empty id holds keys with no category. When no categories are defined, those rows
            // go straight onto Root instead of an "Uncategorized" folder.
            CustomLists[""] = settings.CustomCategories.Count == 0 ? Root : AddPage(Root, "Uncategorized");

            foreach (var id in CustomLists.Keys)
                CustomListOrders[id] = CustomOrder.Where(k => OrganizerLogic.CustomCategoryId(k, settings) == id).ToList();

            foreach (var key in CustomOrder)
            {
                var list = CustomLists[OrganizerLogic.CustomCategoryId(key, settings)];
                var items = itemsByKey[key];
                PageLinkElement row;
                // A mod with one submenu page links straight to it. Anything else gets its own
                // folder, holding the mod's loose elements and links to its pages.
                if (items.Length == 1 && items[0].Target != null)
                {
                    row = list.CreatePageLink(items[0].Target);
                    _aliases.Add(row);
                    _parents.TryAdd(items[0].Target, list);
                }
                else
                {
                    var target = AddPage(list, items[0].Info.ModName);
                    // The link to the new folder that AddPage has just appended.
                    row = _aliases.Last();
                    foreach (var item in items)
                    {
                        if (item.Target == null) target.Add(item.Element);
                        else { _aliases.Add(target.CreatePageLink(item.Target)); _parents.TryAdd(item.Target, target); }
                    }
                }
                row.ElementName = OrganizerLogic.ModLabel(row.ElementName, items[0].Info.Author, settings.ShowCreatorNames);
                CustomRows.Add(row, key);
            }
            // Root is skipped because it has no link to relabel. Each other list's link is renamed
            // to show its category name and the number of keys it holds.
            foreach (var list in CustomLists)
            {
                if (ReferenceEquals(list.Value, Root)) continue;
                _aliases.First(a => a.LinkedPage == list.Value).ElementName =
                    CategoryColors.CategoryLabel(list.Value.Name, CustomListOrders[list.Key].Count, settings.ShowModCounts);
            }
            StyleIndexedPages();
            return;
        }

        string categoryBy(MenuEntry e) =>
            settings.Mode == LayoutMode.Creator ? e.Info.Author : Category(e.Info, settings);
        // False sorts before true, so the "Other" and "Unknown creator" groups come last. All
        // other groups are ordered alphabetically, ignoring case.
        foreach (var categoryGroup in entries.GroupBy(categoryBy, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key is "Other" or "Unknown creator").ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var category = AddPage(Root, categoryGroup.Key);
            // Counts distinct mods by author and mod name. For example, three entries from one mod
            // and one entry from another give 2.
            var modCount = categoryGroup.Select(e => e.Info.Author + "|" + e.Info.ModName).Distinct().Count();
            var categoryRow = _aliases.Last();
            if (settings.Mode == LayoutMode.Ai)
                AiTiles.Add(categoryRow, new AiTileRow(categoryRow, categoryGroup.Key, category.Color, categoryGroup.First(), true, modCount));
            // Mods with several entries sort by mod name, and single-entry mods sort by that
            // entry's own name, because that is the label shown.
            foreach (var modGroup in categoryGroup.GroupBy(e => e.Info.Author + "|" + e.Info.ModName,
                StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Count() > 1 ? g.First().Info.ModName : g.First().Info.Name, StringComparer.OrdinalIgnoreCase))
            {
                var items = modGroup.OrderBy(e => e.Info.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                // Only mods with more than one entry get their own folder. A single entry goes
                // straight into the category page.
                var source = items.Length > 1 ? AddPage(category, items[0].Info.ModName) : category;
                if (items.Length > 1)
                {
                    var aliasRow = _aliases.Last();
                    aliasRow.ElementName = OrganizerLogic.ModLabel(aliasRow.ElementName, items[0].Info.Author, settings.ShowCreatorNames);
                    if (settings.Mode == LayoutMode.Ai)
                        AiTiles.Add(aliasRow, new AiTileRow(aliasRow, items[0].Info.ModName, category.Color, items[0], false, items.Length));
                }
                foreach (var item in items)
                {
                    if (item.Target != null)
                    {
                        var alias = source.CreatePageLink(item.Target);
                        alias.ElementName = OrganizerLogic.ModLabel(item.Info.Name, item.Info.Author, settings.ShowCreatorNames);
                        _aliases.Add(alias);
                        _parents.TryAdd(item.Target, source);
                        if (settings.Mode == LayoutMode.Ai)
                            AiTiles.Add(alias, new AiTileRow(alias, item.Info.Name, category.Color, item, false, 0));
                        // A tooltip is added only when the stored classification has a non-empty
                        // source.
                        if (settings.Categories.TryGetValue(item.Info.Key, out var classification) && classification.Source.Length > 0)
                            alias.SetTooltip($"{classification.Description}\nSource: {classification.Source}");
                    }
                    else
                    {
                        source.Add(item.Element);
                        if (settings.Mode == LayoutMode.Ai)
                            AiTiles[item.Element] = new AiTileRow(item.Element, item.Info.Name, category.Color, item, false, 0);
                    }
                }
            }
            categoryRow.ElementName = CategoryColors.CategoryLabel(categoryGroup.Key, modCount, settings.ShowModCounts);
        }
        StyleIndexedPages();
    }

    /// <summary>
    /// Pages that overflow their capacity create extra index pages, which do not inherit the
    /// opacity set on the main page.
    /// </summary>
    private void StyleIndexedPages()
    {
        foreach (var page in _pages)
            foreach (var extra in page.IndexPages)
                extra.BackgroundOpacity = 0.98f;
    }

    public Page Root { get; }
    /// <summary>
    /// Uses the stored category only when it is one of the known categories. Otherwise it falls
    /// back to a default derived from the mod name.
    /// </summary>
    private static string Category(MenuItemInfo item, OrganizerSettings settings) =>
        settings.Categories.TryGetValue(item.Key, out var c) && OrganizerLogic.Categories.Contains(c.Category)
            ? c.Category : OrganizerLogic.DefaultCategory(item.ModName);

    /// <summary>
    /// An explicit colour overrides the colour chosen from the name. The page is registered in
    /// _pages, and its link on the parent goes into _aliases.
    /// </summary>
    private Page AddPage(Page parent, string name, Color? customColor = null)
    {
        var color = CategoryColors.ForCategory(name);
        var page = new Page(parent, name, customColor ?? color, _folderPageCapacity);
        page.BackgroundOpacity = 0.98f;
        _aliases.Add(parent.CreatePageLink(page));
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// An overflow index page counts as part of this menu when its logical parent page is one of
    /// ours.
    /// </summary>
    internal bool Contains(Page page) => page != null && _pages.Contains(LogicalPage(page));

    /// <summary>
    /// Returns null for pages this menu does not own. The path holds page names from below Root
    /// down to the page, so Root itself has an empty path.
    /// </summary>
    internal MenuLocation CaptureLocation(Page? page)
    {
        if (page == null || !Contains(page))
            return null;
        var logical = LogicalPage(page);
        var path = new List<string>();
        for (var node = logical; node != Root && node != null; node = node.Parent)
            path.Add(node.Name);
        path.Reverse();
        // Number 0 is the main page and i+1 is IndexPages[i], matching PageNumberForElement and
        // OpenNumberedPage.
        return new MenuLocation(path.ToArray(), page.IsIndexedChild ? logical.CurrentIndexPage + 1 : 0);
    }

    /// <summary>
    /// Walks the saved names from Root and stops at the first one with no matching child. The
    /// deepest page found is opened, so a stale path still opens its nearest surviving ancestor.
    /// </summary>
    internal void OpenLocation(MenuLocation location)
    {
        var page = Root;
        foreach (var name in location?.Path ?? Array.Empty<string>())
        {
            // Names are compared exactly, including case.
            var child = _pages.FirstOrDefault(p => ReferenceEquals(p.Parent, page) && p.Name == name);
            if (child == null)
                break;
            page = child;
        }
        OpenNumberedPage(page, location?.PageNumber ?? 0);
    }

    /// <summary>
    /// Resolves an overflow page to its logical page before looking it up.
    /// </summary>
    internal bool TryGetParent(Page page, out Page parent) => _parents.TryGetValue(LogicalPage(page), out parent);

    /// <summary>
    /// Returns 0 for the main page, i+1 for the i-th index page, or -1 when the element is on none
    /// of them.
    /// </summary>
    internal static int PageNumberForElement(Page list, Element element)
    {
        if (list.Elements.Contains(element))
            return 0;
        for (var i = 0; i < list.IndexPages.Count; i++)
            if (list.IndexPages[i].Elements.Contains(element))
                return i + 1;
        return -1;
    }

    /// <summary>
    /// Rewinds to the main page first, because a CurrentIndexPage of -1 or below ends the loop, and
    /// then steps forward.
    /// </summary>
    internal static void OpenNumberedPage(Page list, int number)
    {
        while (list.CurrentIndexPage >= 0)
            list.PreviousPage();
        // The number is clamped, so -1 opens the main page and 5 with two index pages steps
        // forward twice.
        for (var i = 0; i < Math.Clamp(number, 0, list.IndexPages.Count); i++)
            list.NextPage();
        Menu.OpenPage(list);
    }

    /// <summary>
    /// Throws if the key has no row. Returns the page number opened, or -1 if the row sits on none
    /// of the list's pages, in which case the main page is opened.
    /// </summary>
    internal int OpenCustomMod(string key)
    {
        var row = CustomRows.First(p => string.Equals(p.Value, key, StringComparison.OrdinalIgnoreCase)).Key;
        var list = CustomLists.First(p => CustomListOrders[p.Key].Contains(key, StringComparer.OrdinalIgnoreCase)).Value;
        var page = PageNumberForElement(list, row);
        OpenNumberedPage(list, page);
        return page;
    }

    /// <summary>
    /// Climbs from an overflow index page to the page that owns it. The climb is capped at 64 steps
    /// so a cyclic parent chain cannot loop forever.
    /// </summary>
    internal static Page LogicalPage(Page page)
    {
        for (var i = 0; i < 64 && page.IsIndexedChild && page.Parent != null; i++)
            page = page.Parent;
        return page;
    }

    /// <summary>
    /// Breadth-first over a page and its index pages only. Page links are not followed, and the
    /// visited set stops a page from being yielded twice.
    /// </summary>
    internal static IEnumerable<Element> AllElements(Page page)
    {
        var visited = new HashSet<Page>();
        var pending = new Queue<Page>();
        pending.Enqueue(page);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!visited.Add(current))
                continue;
            foreach (var element in current.Elements)
                yield return element;
            foreach (var nested in current.IndexPages)
                pending.Enqueue(nested);
        }
    }

    /// <summary>
    /// This organizer's own mod is excluded, so its elements are never credited to it. Mods are
    /// grouped by assembly so callbacks can be traced back to them.
    /// </summary>
    internal static MenuEntry[] Capture(Page root, IReadOnlyList<MenuEntry> previous = null)
    {
        var registered = MelonTypeBase<MelonMod>.RegisteredMelons.Where(m => m is not BoneMenuOrganizerMod).ToArray();
        var bySource = registered.GroupBy(m => m.GetType().Assembly).ToDictionary(g => g.Key, g => g.ToArray());
        var registeredAssemblies = bySource.Keys.ToHashSet();
        // Earlier entries with a known creator are kept for reuse, keyed by element.
        var previousBy = previous?.Where(e => e.Info.Author != "Unknown creator")
            .ToDictionary(e => e.Element);
        var entries = new List<MenuEntry>();
        var seen = new HashSet<Element>();
        foreach (var element in AllElements(root))
        {
            if (!seen.Add(element)) continue;
            var target = (element as PageLinkElement)?.LinkedPage;
            var label = OrganizerLogic.PlainName(element.ElementName);
            // An earlier entry is reused only when both its target page and its plain label are
            // unchanged. Its Id is renumbered to the new position.
            if (previousBy?.TryGetValue(element, out var old) == true && ReferenceEquals(old.Target, target) && old.Info.Name == label)
                entries.Add(new MenuEntry(element, target, old.Info with { Id = entries.Count }));
            else
            {
                var source = FindCallbackAssembly(element, target, registeredAssemblies);
                // An assembly counts as the owner only when exactly one registered mod lives in
                // it. Otherwise the owner is matched by label against the mods' names and authors.
                var owner = source != null && bySource[source].Length == 1 ? bySource[source][0] : null;
                var (author, modName) = owner != null
                    ? (owner.Info.Author, owner.Info.Name)
                    : OrganizerLogic.FindOwner(label, registered.Select(m => (m.Info.Name, m.Info.Author)));
                var creator = string.IsNullOrWhiteSpace(author) ? "Unknown creator" : author;
                // The key joins creator, mod name and normalised label, for example "Unknown
                // creator|ModName|label".
                var key = creator + "|" + modName + "|" + OrganizerLogic.Normalize(label);
                var info = new MenuItemInfo(entries.Count, label, creator, modName)
                {
                    Key = key,
                    Url = owner?.Info.DownloadLink ?? ""
                };
                entries.Add(new MenuEntry(element, target, info));
            }
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Collects the assemblies declaring the callbacks of the element and of everything reachable
    /// through its linked page. An owner is named only when exactly one assembly is found.
    /// </summary>
    private static Assembly? FindCallbackAssembly(Element? element, Page page, HashSet<Assembly> registered)
    {
        var found = new HashSet<Assembly>();
        void Check(Element? m)
        {
            var f = m as FunctionElement;
            // Links are skipped, so a link's own callback never names an owner.
            if (f?.Callback == null || m is PageLinkElement)
                return;
            var assembly = f.Callback.Method.DeclaringType?.Assembly;
            if (assembly != null && registered.Contains(assembly))
                found.Add(assembly);
        }
        Check(element);
        if (page != null)
        {
            var pages = new HashSet<Page>();
            var pending = new Queue<Page>();
            pending.Enqueue(page);
            // A shared limit on how many elements are inspected across all reached pages. It stops
            // large or cyclic menus from being walked without end.
            var budget = 256;
            while (pending.Count > 0 && budget > 0)
            {
                var current = pending.Dequeue();
                if (!pages.Add(current))
                    continue;
                foreach (var nested in AllElements(current))
                {
                    // The pre-decrement means at most 255 elements are checked. When the budget
                    // runs out the inner loop breaks, and the outer condition then ends the
                    // search.
                    if (--budget <= 0)
                        break;
                    Check(nested);
                    if (nested is PageLinkElement link && link.LinkedPage != null)
                        pending.Enqueue(link.LinkedPage);
                }
            }
        }
        // No match, or callbacks from several assemblies, both give null.
        return found.Count == 1 ? found.Single() : null;
    }

    /// <summary>
    /// Notifies each created link that it was removed and then forgets them all, so a second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var alias in _aliases)
            alias.OnElementRemoved();
        _aliases.Clear();
    }
}
