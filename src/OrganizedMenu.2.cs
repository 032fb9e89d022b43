using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace BoneMenuOrganizer;

internal sealed class OrganizedMenu : IDisposable
{
    private readonly int _folderPageCapacity;
    public Page Root { get; }
    private readonly List<PageLinkElement> _aliases = new();
    private readonly Dictionary<Page, Page> _parents = new();
    private readonly HashSet<Page> _pages = new();
    internal List<string> CustomOrder { get; } = new();
    internal Dictionary<Element, string> CustomRows { get; } = new();
    internal Dictionary<string, Page> CustomLists { get; } = new();
    internal Dictionary<string, List<string>> CustomListOrders { get; } = new();
    internal Dictionary<Element, AiTileRow> AiTiles { get; } = new();
    private static readonly Color Accent = new(0.35f, 0.85f, 1f);

    public OrganizedMenu(Page originalRoot, IReadOnlyList<MenuEntry> entries, OrganizerSettings settings)
    {
        _folderPageCapacity = settings.Mode == LayoutMode.Ai ? 6 : 10;
        // Root paging follows the mode: 6 per page for Ai, 10 for Custom, and 0 otherwise, which
        // the category layouts rely on for an unpaged root.
        Root = new Page(originalRoot.Name, originalRoot.Color, settings.Mode == LayoutMode.Ai ? 6 : settings.Mode == LayoutMode.Custom ? 10 : 0);
        Root.BackgroundOpacity = 0.98f;
        _pages.Add(Root);
        if (settings.Mode == LayoutMode.Custom)
        {
            CustomOrder = OrganizerLogic.CustomKeys(entries.Select(e => e.Info), settings.CustomOrder);
            var byKey = entries.GroupBy(e => OrganizerLogic.ModKey(e.Info), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
            foreach (CustomCategory c in settings.CustomCategories)
                CustomLists[c.Id] = AddPage(Root, c.Name, CategoryColors.Get(c.ColorName));
            // With no user lists the root itself holds uncategorized rows; otherwise they get
            // their own page. Keys from the settings that are unset map here through the empty id.
            CustomLists[""] = settings.CustomCategories.Count == 0 ? Root : AddPage(Root, "Uncategorized");
            foreach (string id in CustomLists.Keys)
                CustomListOrders[id] = CustomOrder.Where(k => OrganizerLogic.CustomCategoryId(k, settings) == id).ToList();
            foreach (string key in CustomOrder)
            {
                Page list = CustomLists[OrganizerLogic.CustomCategoryId(key, settings)];
                // Every key in CustomOrder is expected to come from these entries; a key with no
                // group here would throw.
                MenuEntry[] group = byKey[key];
                PageLinkElement alias;
                if (group.Length == 1 && group[0].Target != null)
                {
                    alias = list.CreatePageLink(group[0].Target!);
                    _aliases.Add(alias);
                    // TryAdd keeps the first folder that linked a target, so a page reached from
                    // two places reports one stable parent.
                    _parents.TryAdd(group[0].Target!, list);
                }
                else
                {
                    Page source = AddPage(list, group[0].Info.ModName);
                    // AddPage has just appended the link from list to the new page, so the last
                    // alias is that page's own row; the custom row must point at the folder, not
                    // at the entries inside it.
                    alias = _aliases.Last();
                    foreach (MenuEntry e in group)
                        if (e.Target == null) source.Add(e.Element);
                        else { _aliases.Add(source.CreatePageLink(e.Target)); _parents.TryAdd(e.Target, source); }
                }
                CustomRows.Add(alias, key);
            }
            // The root has no alias of its own, so it is skipped; every other list page was made
            // by AddPage and therefore has exactly one link whose LinkedPage matches.
            foreach (var list in CustomLists)
                if (list.Value != Root)
                    _aliases.First(a => a.LinkedPage == list.Value).ElementName = CategoryColors.CategoryLabel(list.Value.Name, CustomListOrders[list.Key].Count);
            StyleIndexedPages();
            return;
        }
        foreach (IGrouping<string, MenuEntry> category in entries
            .GroupBy(e => settings.Mode == LayoutMode.Creator ? e.Info.Author : Category(e.Info, settings), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key is "Other" or "Unknown creator")
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            Page categoryPage = AddPage(Root, category.Key);
            var names = category.Select(e => e.Info.Author + "|" + e.Info.ModName).Distinct();
            int modCount = names.Count();
            // AddPage appends the parent's link to the new page as its last step, so this is the
            // category row on the root, read before any entry links are added.
            PageLinkElement categoryAlias = _aliases.Last();
            if (settings.Mode == LayoutMode.Ai)
                AiTiles.Add(categoryAlias, new AiTileRow(categoryAlias, category.Key, categoryPage.Color, category.First(), true, modCount));
            // A mod with several entries gets a folder named after the mod; a single entry sorts
            // under its own item name.
            foreach (IGrouping<string, MenuEntry> mods in category.GroupBy(e => e.Info.Author + "|" + e.Info.ModName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Count() > 1 ? g.First().Info.ModName : g.First().Info.Name, StringComparer.OrdinalIgnoreCase))
            {
                MenuEntry[] group = mods.OrderBy(e => e.Info.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                Page source = group.Length > 1 ? AddPage(categoryPage, group[0].Info.ModName) : categoryPage;
                if (group.Length > 1 && settings.Mode == LayoutMode.Ai)
                {
                    // Same reliance on AddPage: the last alias is the link to the per-mod folder
                    // just created, not an entry link.
                    PageLinkElement modAlias = _aliases.Last();
                    AiTiles.Add(modAlias, new AiTileRow(modAlias, group[0].Info.ModName, categoryPage.Color, group[0], false, group.Length));
                }
                foreach (MenuEntry e in group)
                    if (e.Target == null)
                    {
                        source.Add(e.Element);
                        // Indexer instead of Add, so an element seen twice overwrites its tile
                        // rather than throwing.
                        if (settings.Mode == LayoutMode.Ai) AiTiles[e.Element] = new AiTileRow(e.Element, e.Info.Name, categoryPage.Color, e, false, 0);
                    }
                    else
                    {
                        PageLinkElement a = source.CreatePageLink(e.Target);
                        _aliases.Add(a); _parents.TryAdd(e.Target, source);
                        if (settings.Mode == LayoutMode.Ai) AiTiles.Add(a, new AiTileRow(a, e.Info.Name, categoryPage.Color, e, false, 0));
                        // The tooltip is only set when a non-empty source is known, so plain links
                        // show no tooltip.
                        if (settings.Categories.TryGetValue(e.Info.Key, out Classification? c) && c.Source.Length > 0) a.SetTooltip($"{c.Description}\nSource: {c.Source}");
                    }
            }
            categoryAlias.ElementName = CategoryColors.CategoryLabel(category.Key, modCount);
        }
        StyleIndexedPages();
    }

    private void StyleIndexedPages()
    {
        foreach (Page page in _pages)
            foreach (Page child in page.IndexPages)
                child.BackgroundOpacity = 0.98f;
    }

    private static string Category(MenuItemInfo item, OrganizerSettings settings) =>
        settings.Categories.TryGetValue(item.Key, out Classification? c) && OrganizerLogic.Categories.Contains(c.Category) ? c.Category : OrganizerLogic.DefaultCategory(item.ModName);

    private Page AddPage(Page parent, string name, Color? customColor = null)
    {
        Color color = CategoryColors.ForCategory(name);
        Page page = new(parent, name, customColor ?? color, _folderPageCapacity);
        page.BackgroundOpacity = 0.98f;
        _aliases.Add(parent.CreatePageLink(page));
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// Index pages are resolved to their logical owner first, so a page beyond the first still
    /// counts as part of this menu.
    /// </summary>
    internal bool Contains(Page page) => page != null && _pages.Contains(LogicalPage(page));
    internal bool TryGetParent(Page page, out Page? parent) => _parents.TryGetValue(LogicalPage(page), out parent);
    /// <summary>
    /// Returns 0 for the first page, i+1 for the i-th index page, and -1 when the element is on
    /// none of them.
    /// </summary>
    internal static int PageNumberForElement(Page list, Element element)
    {
        if (list.Elements.Contains(element)) return 0;
        for (int i = 0; i < list.IndexPages.Count; i++) if (list.IndexPages[i].Elements.Contains(element)) return i + 1;
        return -1;
    }
    internal static void OpenNumberedPage(Page list, int number)
    {
        while (list.CurrentIndexPage >= 0) list.PreviousPage();
        // Clamped so -1 or an over-large number opens the first or last page instead of stepping
        // past the end.
        for (int i = 0; i < Math.Clamp(number, 0, list.IndexPages.Count); i++) list.NextPage();
        Menu.OpenPage(list);
    }
    internal int OpenCustomMod(string key)
    {
        // First throws if the key has no row; callers should only pass keys from CustomOrder.
        Element element = CustomRows.First(p => string.Equals(p.Value, key, StringComparison.OrdinalIgnoreCase)).Key;
        Page list = CustomLists.First(p => CustomListOrders[p.Key].Contains(key, StringComparer.OrdinalIgnoreCase)).Value;
        int page = PageNumberForElement(list, element);
        OpenNumberedPage(list, page);
        return page;
    }
    internal static Page LogicalPage(Page page)
    {
        HashSet<Page> seen = new();
        while (page.IsIndexedChild && page.Parent != null && seen.Add(page)) page = page.Parent;
        return page;
    }

    internal static IEnumerable<Element> AllElements(Page page)
    {
        HashSet<Page> visited = new();
        Queue<Page> pending = new();
        pending.Enqueue(page);
        while (pending.Count > 0)
        {
            Page current = pending.Dequeue();
            // The visited check keeps a page reachable along two paths from yielding its elements
            // twice.
            if (!visited.Add(current)) continue;
            foreach (Element element in current.Elements)
                yield return element;
            foreach (Page child in current.IndexPages)
                pending.Enqueue(child);
        }
    }

    internal static MenuEntry[] Capture(Page root)
    {
        MelonMod[] mods = MelonTypeBase<MelonMod>.RegisteredMelons.Where(m => m is not BoneMenuOrganizerMod).ToArray();
        Dictionary<Assembly, MelonMod[]> mappedMods = mods.GroupBy(m => m.GetType().Assembly).ToDictionary(g => g.Key, g => g.ToArray());
        List<MenuEntry> entries = new();
        HashSet<Element> seen = new();
        foreach (Element element in AllElements(root))
        {
            if (!seen.Add(element)) continue;
            Page? target = (element as PageLinkElement)?.LinkedPage;
            string name = OrganizerLogic.PlainName(element.ElementName);
            Assembly? callbackAssembly = FindCallbackAssembly(element, target, mappedMods.Keys.ToHashSet());
            // An assembly is only attributed when exactly one mod lives in it; otherwise the owner
            // is guessed from the display name.
            MelonMod? mapped = callbackAssembly != null && mappedMods[callbackAssembly].Length == 1 ? mappedMods[callbackAssembly][0] : null;
            var owner = mapped != null ? (mapped.Info.Author, mapped.Info.Name) : OrganizerLogic.FindOwner(name, mods.Select(m => (m.Info.Name, m.Info.Author)));
            string raw = string.IsNullOrWhiteSpace(owner.Item1) ? "Unknown creator" : owner.Item1;
            // The key joins author, mod name and normalised item name, e.g. "Unknown
            // creator|Tools|spawn gun".
            string key = raw + "|" + owner.Item2 + "|" + OrganizerLogic.Normalize(name);
            MenuItemInfo info = new(entries.Count, name, raw, owner.Item2) { Key = key, Url = mapped?.Info.DownloadLink ?? "" };
            entries.Add(new MenuEntry(element, target, info));
        }
        return entries.ToArray();
    }

    private static Assembly? FindCallbackAssembly(Element element, Page? page, HashSet<Assembly> registered)
    {
        HashSet<Assembly> found = new();
        void Check(Element m)
        {
            // Page links are skipped because their callback belongs to the menu library, which
            // would point every link at the same assembly.
            if (m is FunctionElement function && function.Callback != null && m is not PageLinkElement)
            {
                Assembly? assembly = function.Callback.Method.DeclaringType?.Assembly;
                if (assembly != null && registered.Contains(assembly)) found.Add(assembly);
            }
        }
        Check(element);
        if (page != null)
        {
            HashSet<Page> seenPages = new();
            Queue<Page> pages = new();
            pages.Enqueue(page);
            // The budget caps the scan at about 256 elements across all nested pages, so deep
            // menus cost bounded time per entry.
            int budget = 256;
            while (pages.Count > 0 && budget > 0)
            {
                Page next = pages.Dequeue();
                if (!seenPages.Add(next)) continue;
                foreach (Element child in AllElements(next))
                {
                    if (--budget <= 0) break;
                    Check(child);
                    if (child is PageLinkElement link && link.LinkedPage != null) pages.Enqueue(link.LinkedPage);
                }
            }
        }
        // Callbacks from several mods make ownership ambiguous, so nothing is returned and name
        // matching is used.
        return found.Count == 1 ? found.Single() : null;
    }

    public void Dispose()
    {
        // Only the links this menu created are removed; the source pages and elements are left in
        // place.
        foreach (PageLinkElement alias in _aliases)
            alias.OnElementRemoved();
        _aliases.Clear();
    }
}
