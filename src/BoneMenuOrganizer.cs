/*
 * Builds the BoneMenu settings page for the organizer and keeps a JSON cache of AI research
 * results for menu entries. OrganizerSettingsPage creates a tree of pages under one root and
 * records every page and link it makes. That record lets it tell whether a page belongs to the
 * tree, save a location as a path of page names plus a page number, and reopen that location.
 * ResearchCache loads the cache from the main file or its backup and fills a category dictionary
 * from stored results, matching on the exact key or on looser author, mod-name or item-name rules.
 * It writes the cache back through a temp file and a backup only when something has changed.
 */
using System.Text.Json;
using BoneLib.BoneMenu;
using UnityEngine;

namespace BoneMenuOrganizer;

internal sealed class OrganizerSettingsPage : IDisposable
{
    private static readonly Color Accent = new(0.83f, 0.90f, 0.94f);
    /// <summary>
    /// Holds every page this tree creates, so Contains, CaptureLocation and OpenLocation can only
    /// resolve pages inside it.
    /// </summary>
    private readonly HashSet<Page> _pages = [];
    /// <summary>
    /// Page links made by AddPage, kept so Dispose can remove them from their parent pages.
    /// </summary>
    private readonly List<PageLinkElement> _links = [];
    internal Page Selected { get; }

    internal OrganizerSettingsPage(
        Page parent,
        OrganizerSettings settings,
        Action<bool> setAiCategories,
        Action<bool> setGenerateImages,
        Action<int> setCardSize,
        Action<int> setCardsPerPage,
        Action researchNew,
        Action refreshResearch,
        int savedMods,
        DisplaySettingActions display,
        IReadOnlyList<MenuEntry> entries,
        Action stopResearch,
        bool researching)
    {
        Selected = new(parent, "Bonelib Organization settings", Accent, 10) { BackgroundOpacity = .98f };
        _pages.Add(Selected);
        Selected.CreateBool("AI categories", CategoryColors.ForCategory("Gameplay"), settings.AiCategories, setAiCategories)
            .SetTooltip("Show researched categories and mods as square cards. Use mod logos and package icons when available.");
        Selected.CreateBool("Generate images", CategoryColors.ForCategory("Visuals"), settings.GenerateImages, setGenerateImages)
            .SetTooltip("Fill missing AI category cards with local covers. Turn on AI categories to see the cards. OPENAI_API_KEY enables up to eight Images API requests per session; charges may apply.");
        Selected.CreateInt("Card size (%)", CategoryColors.ForCategory("Interface & Tools"), settings.CardSizePercent, 10, 70, 100, setCardSize)
            .SetTooltip("Adjust all photo cards together from 70% to 100%. The grid stays centered and evenly spaced.");
        // The current value goes through CardPageSize before being shown, so the slider starts on
        // a value it accepts (range 3 to 9, step 3).
        Selected.CreateInt("Cards per page", CategoryColors.ForCategory("Interface & Tools"), OrganizerLogic.CardPageSize(settings.CardsPerPage), 3, 6, 9, setCardsPerPage)
            .SetTooltip("Choose six cards (two across) or nine cards (three across). Both layouts have three rows and use the bottom page arrows.");
        var displayPage = AddPage(Selected, "Display options");
        displayPage.CreateBool("Rounded boxes", Accent, settings.RoundedBoxes, display.RoundedBoxes)
            .SetTooltip("Gently rounded sidebar buttons and photo cards. Turn off for square corners.");
        displayPage.CreateBool("Show mod counts", Accent, settings.ShowModCounts, display.ShowModCounts)
            .SetTooltip("Show how many mods are in each category and on category cards.");
        displayPage.CreateBool("Show creator names", Accent, settings.ShowCreatorNames, display.ShowCreatorNames)
            .SetTooltip("Add the matched creator to mod rows and photo cards. Unknown creators stay hidden.");
        displayPage.CreateBool("Remember category page", Accent, settings.RememberCategoryPage, display.RememberCategoryPage)
            .SetTooltip("Return to your last category, numbered page, and scroll position when switching organization modes. Saved between game launches.");
        BuildOverview(entries, settings);
        Selected.CreateFunction("Research new mods", CategoryColors.ForCategory("Interface & Tools"), researchNew)
            .SetTooltip($"Research only mods without saved results. {savedMods} menu entries are stored in the research cache. The AI sidebar button opens saved categories.");
        Selected.CreateFunction("Refresh all research", CategoryColors.ForCategory("Gameplay"), refreshResearch)
            .SetTooltip("Request a fresh review of every installed mod. Existing research is kept until the request succeeds.");
        Selected.CreateFunction("Stop AI research", CategoryColors.Get("Orange"), stopResearch)
            .SetTooltip(researching ? "Research continues across mode changes. Stop the current request here or with STOP on the sidebar."
                : "No request is running. This stops research explicitly; switching modes does not stop it.");
    }

    /// <summary>
    /// Creates a child page with the same look, links it from the parent and registers both the
    /// page and the link with this instance.
    /// </summary>
    private Page AddPage(Page parent, string name)
    {
        var page = new Page(parent, name, Accent, 10) { BackgroundOpacity = .98f };
        _links.Add(parent.CreatePageLink(page));
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// Groups entries into mods and lists each mod on an "All installed mods" page. Mods that still
    /// have an entry with no saved category also appear on a "Needs research" page.
    /// </summary>
    private void BuildOverview(IReadOnlyList<MenuEntry> entries, OrganizerSettings settings)
    {
        // Several menu entries from one mod share a ModKey (compared case-insensitively), so each
        // group counts as one mod.
        var mods = entries.GroupBy(e => OrganizerLogic.ModKey(e.Info), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.First().Info.ModName, StringComparer.OrdinalIgnoreCase).ToArray();
        // A mod is pending if any of its entries lacks a category, which matches the researched
        // test below (all entries have one).
        var pending = mods.Count(g => g.Any(e => !settings.Categories.ContainsKey(e.Info.Key)));
        var page = AddPage(Selected, "Mod overview");
        page.CreateFunction($"Installed mods: {mods.Length}", Accent,
            () => Menu.DisplayDialog("Installed mods", $"{mods.Length} mods supply {entries.Count} BoneMenu entries. Multiple pages belonging to one mod count as one mod."));
        page.CreateFunction($"Researched: {mods.Length - pending} / {mods.Length}", Accent,
            () => Menu.DisplayDialog("Research progress", $"{mods.Length - pending} mods have saved results. {pending} still need research. Use Research new mods in Settings to fill in missing results."));
        var all = AddPage(page, "All installed mods");
        var needed = AddPage(page, "Needs research");
        foreach (var group in mods)
        {
            var members = group.ToArray();
            var first = members[0];
            var researched = members.All(e => settings.Categories.ContainsKey(e.Info.Key));
            var label = (researched ? "[AI] " : "[New] ") + first.Info.ModName;
            var color = researched ? CategoryColors.Get("Mint") : CategoryColors.Get("Yellow");
            // The dialog text is built when the button is pressed, so it reads the categories held
            // in settings at that moment.
            Action showDetails = () =>
            {
                // Uses the first entry of the mod that has a saved classification. Without one, it
                // falls back to a default category based on the mod name and a placeholder
                // description.
                var classification = members.Select(e => settings.Categories.GetValueOrDefault(e.Info.Key)).FirstOrDefault(c => c != null);
                var category = classification?.Category ?? OrganizerLogic.DefaultCategory(first.Info.ModName);
                var custom = OrganizerLogic.CustomCategoryId(OrganizerLogic.ModKey(first.Info), settings);
                var customName = settings.CustomCategories.FirstOrDefault(c => c.Id == custom)?.Name ?? "Uncategorized";
                var title = first.Info.ModName;
                Menu.DisplayDialog(title, $"Creator: {first.Info.Author}\nCategory: {category}\nCustom category: {customName}\nMenu pages: {members.Length}\nAI research: {(researched ? "Saved" : "Needed")}\n\n{classification?.Description ?? "No saved description yet."}");
            };
            all.CreateFunction(label, color, showDetails);
            if (!researched)
                needed.CreateFunction(first.Info.ModName, color, showDetails);
        }
        // Keeps "Needs research" from opening empty when every mod has results.
        if (pending == 0) needed.CreateFunction("All mods researched", Accent, () => Menu.DisplayDialog("All caught up", "Every installed mod with a BoneMenu entry has saved research."));
        // Index pages are the numbered sub-pages a page splits into, so each one is given the same
        // .98 opacity as its parent.
        foreach (var parentPage in _pages)
            foreach (var indexPage in parentPage.IndexPages) indexPage.BackgroundOpacity = .98f;
    }

    /// <summary>
    /// Index sub-pages are mapped to their logical page first, because only logical pages are
    /// stored in _pages.
    /// </summary>
    internal bool Contains(Page page) => page != null && _pages.Contains(OrganizedMenu.LogicalPage(page));

    /// <summary>
    /// Returns null for pages outside this tree. For example, page 2 of "All installed mods" gives
    /// the path ["Mod overview", "All installed mods"] and PageNumber 2 (CurrentIndexPage 1 plus
    /// 1). A page that is not an indexed child gives 0. Selected itself gives an empty path.
    /// </summary>
    internal MenuLocation CaptureLocation(Page page)
    {
        if (page == null || !Contains(page)) return null;
        var logical = OrganizedMenu.LogicalPage(page);
        var path = new List<string>();
        for (var p = logical; !ReferenceEquals(p, Selected) && p != null; p = p.Parent)
            path.Add(p.Name);
        path.Reverse();
        return new MenuLocation(path.ToArray(), page.IsIndexedChild ? logical.CurrentIndexPage + 1 : 0);
    }

    /// <summary>
    /// Follows the saved names down from Selected and stops at the first name with no matching
    /// child. A stale path therefore opens the deepest page that still exists, and a null location
    /// opens Selected.
    /// </summary>
    internal void OpenLocation(MenuLocation location)
    {
        var page = Selected;
        foreach (var name in location?.Path ?? [])
        {
            var child = _pages.FirstOrDefault(p => ReferenceEquals(p.Parent, page) && p.Name == name);
            if (child == null) break;
            page = child;
        }
        OrganizedMenu.OpenNumberedPage(page, location?.PageNumber ?? 0);
    }

    /// <summary>
    /// Only the links are removed; the pages stay in _pages.
    /// </summary>
    public void Dispose()
    {
        foreach (var link in _links) link.OnElementRemoved();
        _links.Clear();
    }
}

/// <summary>
/// Keeps name, author and mod name next to the key so that Find can match entries whose key has
/// changed.
/// </summary>
internal sealed record SavedModResearch(string Key, string Name, string Author, string ModName, Classification Result);

internal sealed class ResearchCacheData
{
    public List<SavedModResearch> Mods { get; set; } = [];
    public DateTimeOffset? UpdatedUtc { get; set; }
}

/// <summary>
/// The file is written only when _dirty is set. _validPrimary records whether the main file last
/// loaded or saved correctly, which decides whether it may be copied over the backup.
/// </summary>
internal sealed class ResearchCache
{
    private readonly string _path;
    private bool _dirty, _validPrimary;
    private ResearchCacheData _data = new();

    internal int Count => _data.Mods.Count;

    internal ResearchCache(string directory)
    {
        _path = Path.Combine(directory, "research-cache.json");
        // Tries the main file first, then the backup. A missing file, unreadable JSON or an I/O or
        // access error moves on to the next candidate. If neither loads, the cache starts empty
        // and clean.
        foreach (var path in new[] { _path, _path + ".bak" })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var loaded = JsonSerializer.Deserialize<ResearchCacheData>(File.ReadAllText(path));
                if (loaded?.Mods == null) continue;
                // Drops entries with blank keys, null text fields or invalid results, and keeps
                // only the first entry for each key, ignoring case.
                loaded.Mods = loaded.Mods
                    .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Key) && m.Name != null && m.Author != null && m.ModName != null && Valid(m.Result))
                    .DistinctBy(m => m.Key, StringComparer.OrdinalIgnoreCase).ToList();
                _data = loaded;
                _validPrimary = path == _path;
                // Data loaded from the backup marks the cache dirty, so the next Save rewrites the
                // main file.
                _dirty = !_validPrimary;
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    /// <summary>
    /// A legacy key must split into at least three '|' parts: author, mod name, label. The label
    /// keeps any further bars, so "A|B|C|D" gives the label "C|D". Keys already in the cache are
    /// left alone.
    /// </summary>
    internal void ImportLegacy(IReadOnlyDictionary<string, Classification> categories)
    {
        foreach (var pair in categories)
            if (pair.Key.Split('|', 3) is [var author, var modName, var label] && Valid(pair.Value) && !_data.Mods.Any(m => m.Key.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)))
                Remember(new MenuItemInfo(0, label, author, modName) { Key = pair.Key }, pair.Value);
    }

    /// <summary>
    /// Fills only items whose category is missing or invalid, and returns how many it filled.
    /// </summary>
    internal int Restore(IEnumerable<MenuItemInfo> items, IDictionary<string, Classification> categories)
    {
        var restored = 0;
        foreach (var item in items)
        {
            if (categories.TryGetValue(item.Key, out var existing) && Valid(existing)) continue;
            var found = Find(item);
            if (found != null) { categories[item.Key] = found.Result; restored++; }
        }
        return restored;
    }

    /// <summary>
    /// Tries an exact key match first. Next it tries entries with the same known author and the
    /// same normalized mod name; if those disagree on category it returns null, otherwise it
    /// returns the last one. Last, when either author is unknown, it matches on the normalized item
    /// name. That match counts only if all hits share one category and one ModKey.
    /// </summary>
    private SavedModResearch Find(MenuItemInfo item)
    {
        var exact = _data.Mods.FirstOrDefault(m => m.Key.Equals(item.Key, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        var sameMod = _data.Mods.Where(m => !Unknown(item.Author) && m.Author.Equals(item.Author, StringComparison.OrdinalIgnoreCase)
            && OrganizerLogic.Normalize(m.ModName) == OrganizerLogic.Normalize(item.ModName)).ToArray();
        if (sameMod.Length > 0)
        {
            if (sameMod.Select(m => m.Result.Category).Distinct().Count() != 1) return null;
            return sameMod[^1];
        }
        var sameName = _data.Mods.Where(m => (Unknown(m.Author) || Unknown(item.Author)) && OrganizerLogic.Normalize(m.Name) == OrganizerLogic.Normalize(item.Name)).ToArray();
        if (sameName.Length == 0 || sameName.Select(m => m.Result.Category).Distinct().Count() != 1
            || sameName.Select(m => OrganizerLogic.ModKey(new(0, m.Name, m.Author, m.ModName))).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return null;
        return sameName[0];
    }

    internal void Remember(MenuItemInfo item, Classification result)
    {
        if (!Valid(result) || string.IsNullOrWhiteSpace(item.Key)) return;
        var entry = new SavedModResearch(item.Key, item.Name, item.Author, item.ModName, result);
        var index = _data.Mods.FindIndex(m => m.Key.Equals(item.Key, StringComparison.OrdinalIgnoreCase));
        // Record equality compares every field, so an unchanged result leaves the cache clean and
        // the timestamp as it was.
        if (index >= 0 && _data.Mods[index] == entry) return;
        if (index < 0) _data.Mods.Add(entry); else _data.Mods[index] = entry;
        _data.UpdatedUtc = DateTimeOffset.UtcNow;
        _dirty = true;
    }

    /// <summary>
    /// Writes to a .tmp file first so a failed write cannot cut short the main file. The old main
    /// file becomes .bak only if it was known to be valid, so a bad main file never replaces a good
    /// backup. If no backup exists yet, one is made from the new file.
    /// </summary>
    internal void Save()
    {
        if (!_dirty) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        if (_validPrimary && File.Exists(_path)) File.Copy(_path, _path + ".bak", true);
        File.Move(_path + ".tmp", _path, true);
        if (!File.Exists(_path + ".bak")) File.Copy(_path, _path + ".bak");
        _validPrimary = true;
        _dirty = false;
    }

    /// <summary>
    /// Blank authors and the literal "Unknown creator" both count as unknown, which turns off
    /// author-based matching in Find.
    /// </summary>
    private static bool Unknown(string author) => string.IsNullOrWhiteSpace(author)
        || author.Equals("Unknown creator", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A result is kept only if its category is one of OrganizerLogic.Categories and its source and
    /// description are not null.
    /// </summary>
    private static bool Valid(Classification value) => value != null && OrganizerLogic.Categories.Contains(value.Category) && value.Source != null && value.Description != null;
}

/// <summary>
/// Pairs the menu items of one research request with the task that yields its text, plus a flag for
/// whether it was canceled.
/// </summary>
internal sealed record ResearchCompletion(MenuItemInfo[] Items, Task<string> Task, bool Canceled);
