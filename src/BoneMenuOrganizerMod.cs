/*
 * Replaces the BoneMenu root with an organized view of its mod pages, arranged by a saved layout
 * mode (A-Z, AI categories, creator, original order or user-made custom categories), and can run
 * background research that assigns categories to mods. Harmony patches on Menu.OpenPage and
 * Menu.OpenParentPage route root opens and back steps through RootMenuBridge, so the organized
 * view stands in for the root. Callbacks from the sidebar, settings pages, image service and Codex
 * connection only enqueue work on _uiQueue; OnUpdate drains that queue on Unity's main thread,
 * rescans the root at most once a second, refreshes the sidebar every 0.05 seconds and updates the
 * AI tiles every frame. Each user change updates _settings, writes it with SaveSettings and
 * usually calls Rebuild, which replaces the OrganizedMenu built from the captured _entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace BoneMenuOrganizer;

/// <summary>
/// One instance is created by MelonLoader; its state is shared with the static Harmony patch
/// methods through _instance, and every menu mutation happens on the main thread inside OnUpdate or
/// a menu event.
/// </summary>
public sealed class BoneMenuOrganizerMod : MelonMod {
    /// <summary>
    /// Static because Harmony patch methods are static; it is set in OnInitializeMelon and cleared
    /// in OnDeinitializeMelon, after which every patch method returns without changing anything.
    /// </summary>
    private static BoneMenuOrganizerMod _instance;
    /// <summary>
    /// Thread-safe hand-off from callbacks and background tasks; actions queued here run in order
    /// on the main thread at the start of the next OnUpdate.
    /// </summary>
    private readonly ConcurrentQueue<Action> _uiQueue = new();
    private readonly RootMenuBridge _rootBridge = new();
    /// <summary>
    /// The Page.Root seen at the last scan; when Page.Root becomes a different object,
    /// RefreshCatalog adopts it and forces a full recapture.
    /// </summary>
    private Page _root;
    private OrganizedMenu _view;
    private CustomCategoryEditor _categoryEditor;
    private CustomModPicker _modPicker;
    private OrganizerSettingsPage _settingsPage;
    private OrganizerSettings _settings = new();
    private OrderSidebar _sidebar;
    private AiTileGrid _tiles;
    private ModImageService _images;
    /// <summary>
    /// Cached delegate so the same provider object is handed to the tile grid on every frame.
    /// </summary>
    private Func<MenuItemInfo, Texture2D> _imageProvider;
    private System.Threading.CancellationTokenSource _imageCancellation;
    private Task _imageWork;
    /// <summary>
    /// Fingerprint of the inputs of the running image job; BeginImageAcquisition skips restarting
    /// while the key matches and the job is not canceled.
    /// </summary>
    private string _imageCatalogKey;
    /// <summary>
    /// Snapshot of the root's elements in AllElements order; RefreshCatalog compares it index by
    /// index against the live elements to detect changes.
    /// </summary>
    private MenuEntry[] _entries = Array.Empty<MenuEntry>();
    private CodexConnection _codex;
    private readonly ResearchJob _research = new();
    private ResearchCache _researchCache;
    private string _status = "Categories ready";
    private string _details = "ABC sorts mods A-Z inside categories. AI opens your saved categories. Settings has separate actions to research new mods or refresh all research. Creator groups mods by author. Regular restores the normal BoneMenu view. Custom lets you create categories and move mods with arrows. Your choices save automatically.";
    /// <summary>
    /// Times in Time.unscaledTime seconds; setting one to 0 makes its work run on the next frame.
    /// </summary>
    private float _nextScan;
    private float _nextSidebar;
    private float _nextWarning;
    private float _nextOwnerScan;

    private static string DataDirectory => Path.Combine(MelonEnvironment.UserDataDirectory, "BoneMenuOrganizer");
    private static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Settings are loaded before the research cache is built because ImportLegacy reads
    /// _settings.Categories; a failed cache save is only logged.
    /// </summary>
    public override void OnInitializeMelon() {
        _instance = this;
        LoadSettings();
        _researchCache = new ResearchCache(DataDirectory);
        _researchCache.ImportLegacy(_settings.Categories);
        try { _researchCache.Save(); } catch (Exception ex) { Warn(ex); }
        // Reordering and add-mod buttons queue their work, so menu rebuilding never runs inside
        // the sidebar's own callback.
        _sidebar = new OrderSidebar(
            () => Select(LayoutMode.Alphabetical), StartAi, () => Select(LayoutMode.Creator),
            () => Select(LayoutMode.Original), ShowDetails, () => Select(LayoutMode.Custom),
            (key, direction) => _uiQueue.Enqueue(() => MoveCustom(key, direction)),
            () => OpenCategoryEditor(), id => QueueCustom(() => BeginAddMod(id)),
            OpenSettings);
        _tiles = new AiTileGrid();
        _images = new ModImageService(DataDirectory);
        _imageProvider = GetCardImage;
        // Image status is dropped while research runs, and Codex status is shown only while
        // research runs, so each source only writes the status line when it owns it.
        _images.Status += message => _uiQueue.Enqueue(() => { if (!_research.IsRunning) SetStatus("Image cards\nTap for details", message); });
        _codex = new CodexConnection(DataDirectory);
        _codex.Status += message => _uiQueue.Enqueue(() => { if (_research.IsRunning) SetStatus(message); });
        _codex.LoginRequired += login => _uiQueue.Enqueue(() => ShowLogin(login));
        // PrepareRoot runs before OpenPage and may swap its page argument; RedirectRoot runs after
        // it with the page that was opened.
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(Menu), nameof(Menu.OpenPage)),
            new HarmonyMethod(typeof(BoneMenuOrganizerMod), nameof(PrepareRoot)),
            new HarmonyMethod(typeof(BoneMenuOrganizerMod), nameof(RedirectRoot))
        );
        // Prefix only; when ReturnToCategory returns false the original OpenParentPage is skipped.
        HarmonyInstance.Patch(AccessTools.Method(typeof(Menu), nameof(Menu.OpenParentPage)), new HarmonyMethod(typeof(BoneMenuOrganizerMod), nameof(ReturnToCategory)));
        Menu.OnPageOpened += OnPageOpened;
        LoggerInstance.Msg("Bonelib Organization 1.6.5 loaded: saved AI research, compatible root returns, reusable photo cards, right-side controls.");
    }

    /// <summary>
    /// Order per frame: queued actions, throttled catalog scan, completed research, throttled
    /// sidebar update, then tiles; each step's exception is caught so one failure doesn't stop the
    /// rest.
    /// </summary>
    public override void OnUpdate() {
        while (_uiQueue.TryDequeue(out Action action)) {
            try { action(); } catch (Exception ex) { Warn(ex); }
        }
        // Scans only while the root is unknown or the GUI menu is visible, at most once per
        // second.
        if (Time.unscaledTime >= _nextScan && (_root is null || GUIMenuVisible())) {
            _nextScan = Time.unscaledTime + 1.0f;
            try { RefreshCatalog(); } catch (Exception ex) { Warn(ex); }
        }
        // TakeCompleted hands out a finished job's result, which FinishResearch then processes
        // here on the main thread.
        if (_research.TakeCompleted() is { } completed) FinishResearch(completed);
        if (Time.unscaledTime >= _nextSidebar) {
            _nextSidebar = Time.unscaledTime + 0.05f;
            try { _sidebar?.Update(IsOrganizationPage(Menu.CurrentPage), _settings.Mode, _research.IsRunning, _status, _view, _settings.RoundedBoxes); } catch (Exception ex) { Warn(ex); }
        }
        // Tiles are enabled only in AI mode with AI categories switched on; otherwise Update
        // receives false.
        try { _tiles?.Update(_settings.Mode == LayoutMode.Ai && _settings.AiCategories, _view, _settings.CardSizePercent, _settings.CardsPerPage, _settings.RoundedBoxes, _settings.ShowModCounts, _settings.ShowCreatorNames, _imageProvider); } catch (Exception ex) { Warn(ex); }
    }

    private static bool GUIMenuVisible() => GUIMenu.Instance != null && GUIMenu.Instance.gameObject.activeInHierarchy;
    private Texture2D GetCardImage(MenuItemInfo item) => _images?.TryGet(item, _settings.GenerateImages);

    /// <summary>
    /// Forces a sidebar refresh on every page change and an immediate rescan when the root, or a
    /// page that LogicalPage maps to the root, opens.
    /// </summary>
    private void OnPageOpened(Page page) {
        _nextSidebar = 0;
        if (_root is not null && OrganizedMenu.LogicalPage(page) == _root)
            _nextScan = 0;
    }

    /// <summary>
    /// Does a cheap identity comparison first and captures only when needed. Example: 12 live
    /// elements and 12 entries, but element 5 now links to another page, makes pageMoved true and
    /// triggers Capture and Rebuild; with no change and no due owner check it returns before
    /// capturing.
    /// </summary>
    private void RefreshCatalog(bool force = false, bool rebuild = true) {
        if (Page.Root == null) return;
        bool rootReplaced = !ReferenceEquals(_root, Page.Root);
        if (rootReplaced) {
            _root = Page.Root;
            force = true;
        }
        Element[] elements = OrganizedMenu.AllElements(_root).ToArray();
        bool pageMoved = elements.Length != _entries.Length
            || elements.Where((e, i) => i >= _entries.Length || !ReferenceEquals(e, _entries[i].Element)
                || !ReferenceEquals((e as PageLinkElement)?.LinkedPage, _entries[i].Target)).Any();
        // While any entry still shows "Unknown creator", a recapture is allowed every 15 seconds
        // even if nothing moved.
        bool ownerCheckDue = Time.unscaledTime >= _nextOwnerScan && _entries.Any(e => e.Info.Author == "Unknown creator");
        if (!force && !pageMoved && !ownerCheckDue) return;

        _nextOwnerScan = Time.unscaledTime + 15;
        // Previous entries are passed only when the root is the same object, so entries from an
        // old root never feed the new capture.
        MenuEntry[] captured = OrganizedMenu.Capture(_root, rootReplaced ? null : _entries);
        // Compares Info values rather than element identity, so a creator name that appears later
        // counts as a change.
        bool entriesChanged = captured.Length != _entries.Length
            || captured.Where((e, i) => i >= _entries.Length || e.Info != _entries[i].Info).Any();
        _entries = captured;
        // Restore returns how many categories it filled in; with no cache the lifted comparison is
        // false and nothing is saved.
        bool restored = _researchCache?.Restore(_entries.Select(e => e.Info), _settings.Categories) > 0;
        if (restored) SaveSettings();
        // When only the owner check ran and nothing differs, the current view is kept.
        if (rebuild && (force || pageMoved || entriesChanged))
            Rebuild(false);
    }

    /// <summary>
    /// True for the root and for any page owned by the view, category editor, mod picker or
    /// settings page.
    /// </summary>
    private bool IsOrganizationPage(Page page) => page != null && (OrganizedMenu.LogicalPage(page) == _root || _view?.Contains(page) == true || _categoryEditor?.Contains(page) == true || _modPicker?.Contains(page) == true || _settingsPage?.Contains(page) == true);
    /// <summary>
    /// Builds a fresh settings page on every call; Back returns to the real root in Original mode,
    /// otherwise to the view's root, and the previous page is disposed only after the new one is
    /// open.
    /// </summary>
    private void OpenSettings() {
        if (_view is null || _root is null) return;
        OrganizerSettingsPage previousPage = _settingsPage;
        Page returnPage = _settings.Mode == LayoutMode.Original ? _root : _view.Root;
        // Every callback enqueues its change so it runs from OnUpdate; card size, rounded boxes
        // and remember-page skip the image refresh, while mod counts and creator names go through
        // ChangeDisplaySettings because they need a rebuild.
        _settingsPage = new OrganizerSettingsPage(
            returnPage,
            _settings,
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.AiCategories = value)),
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.GenerateImages = value)),
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.CardSizePercent = value, false)),
            value => _uiQueue.Enqueue(() => ChangeCardPageSize(value)),
            () => _uiQueue.Enqueue(() => StartResearch(false)),
            () => Menu.DisplayDialog("Refresh AI research?",
                "Research all installed mods again? Your saved categories stay available if you cancel or the request fails.",
                null, () => _uiQueue.Enqueue(() => StartResearch(true)), null),
            _researchCache?.Count ?? 0,
            new DisplaySettingActions(
                value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.RoundedBoxes = value, false)),
                value => _uiQueue.Enqueue(() => ChangeDisplaySettings(() => _settings.ShowModCounts = value)),
                value => _uiQueue.Enqueue(() => ChangeDisplaySettings(() => _settings.ShowCreatorNames = value)),
                value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.RememberCategoryPage = value, false))
            ),
            _entries,
            () => _uiQueue.Enqueue(StopResearch),
            _research.IsRunning);
        Menu.OpenPage(_settingsPage.Selected);
        previousPage?.Dispose();
    }

    /// <summary>
    /// Rebuilds in place (openRoot false) so the user stays on the settings page, without
    /// restarting image work.
    /// </summary>
    private void ChangeDisplaySettings(Action change) {
        change();
        SaveSettings();
        Rebuild(false, false);
        _nextSidebar = 0;
        SetStatus("Display options saved");
    }

    /// <summary>
    /// Rebuild discards the settings page, so OpenSettings reopens it afterwards; a request that
    /// normalizes to the current size does nothing.
    /// </summary>
    private void ChangeCardPageSize(int requested) {
        int value = OrganizerLogic.CardPageSize(requested);
        if (_settings.CardsPerPage == value) return;
        _settings.CardsPerPage = value;
        SaveSettings();
        Rebuild(true, false);
        OpenSettings();
        _nextSidebar = 0;
        SetStatus("Showing " + value + " cards per page");
    }

    /// <summary>
    /// Only saves and restarts images; the view is not rebuilt, so changes here affect what later
    /// reads _settings.
    /// </summary>
    private void ChangeSettings(Action change, bool refreshImages = true) {
        change();
        SaveSettings();
        if (refreshImages) BeginImageAcquisition();
        _nextSidebar = 0;
        SetStatus("Organizer settings saved");
    }

    /// <summary>
    /// Stores the position in the mode being left, then switches; RefreshCatalog runs with rebuild
    /// false so exactly one Rebuild follows, and the new mode's saved path, page and scroll are
    /// reopened when remembering is on.
    /// </summary>
    private void Select(LayoutMode mode) {
        RememberCurrentPosition();
        _settings.Mode = mode;
        SaveSettings();
        RefreshCatalog(rebuild: false);
        Rebuild(openRoot: true);
        if (_settings.RememberCategoryPage && mode != LayoutMode.Original && _view is not null
            && _settings.LastPositions.TryGetValue(mode, out SavedMenuPosition position)) {
            _view.OpenLocation(new MenuLocation(position.Path, position.PageNumber));
            if (_sidebar is not null) _sidebar.ScrollPosition = position.Scroll;
        }
        // The mode message is skipped while research runs so the research status stays visible.
        if (!_research.IsRunning) SetStatus(mode switch {
            LayoutMode.Custom => "Edit categories or move mods with arrows",
            LayoutMode.Ai => "Saved AI categories",
            LayoutMode.Creator => "Grouped by creator",
            LayoutMode.Original => "Original order",
            _ => "A-Z in categories"
        });
    }

    /// <summary>
    /// Records path, page number and sidebar scroll for the current mode; scroll defaults to 1 with
    /// no sidebar.
    /// </summary>
    private void RememberCurrentPosition() {
        if (!_settings.RememberCategoryPage || _settings.Mode == LayoutMode.Original) return;
        MenuLocation location = _view?.CaptureLocation(Menu.CurrentPage);
        if (location is not null) _settings.LastPositions[_settings.Mode] = new SavedMenuPosition(location.Path, location.PageNumber, _sidebar?.ScrollPosition ?? 1);
    }

    /// <summary>
    /// Finds the custom list holding the key (case-insensitive), notes which page of that list
    /// shows it, and lets OrganizerLogic.MoveCustom reorder a copy; a negative result means no move
    /// and nothing is saved.
    /// </summary>
    private void MoveCustom(string key, int direction) {
        if (_settings.Mode != LayoutMode.Custom || _view is null || Menu.CurrentPage is null) return;
        KeyValuePair<string, Page> page = _view.CustomLists.FirstOrDefault(p => _view.CustomListOrders[p.Key].Contains(key, StringComparer.OrdinalIgnoreCase));
        if (page.Value is null) return;
        Element moved = _view.CustomRows.First(p => string.Equals(p.Value, key, StringComparison.OrdinalIgnoreCase)).Key;
        int sourcePage = OrganizedMenu.PageNumberForElement(page.Value, moved);
        List<string> order = _view.CustomListOrders[page.Key].ToList();
        if (OrganizerLogic.MoveCustom(order, key, direction) < 0) return;
        float scroll = _sidebar?.ScrollPosition ?? 1;
        // The reordered group goes first and Distinct keeps the first occurrence of each key, so
        // the new positions win over older entries later in CustomOrder.
        _settings.CustomOrder = OrganizerLogic.ApplyCustomGroupOrder(_view.CustomOrder, order)
            .Concat(_settings.CustomOrder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        SaveSettings();
        Rebuild(openRoot: true);
        int targetPage = _view.OpenCustomMod(key);
        // Scroll is kept when the mod stays on the same page; if it crossed pages, moving with a
        // positive direction sets scroll 1 and otherwise 0.
        if (_sidebar != null) _sidebar.ScrollPosition = sourcePage == targetPage ? scroll : direction > 0 ? 1 : 0;
        _nextSidebar = 0;
        SetStatus("Custom order saved");
    }

    /// <summary>
    /// The mode is checked when the action runs, not when it is queued, so work queued before a
    /// mode switch is dropped.
    /// </summary>
    private void QueueCustom(Action action) => _uiQueue.Enqueue(() => { if (_settings.Mode == LayoutMode.Custom) action(); });
    /// <summary>
    /// Editor callbacks cover add, rename, delete, assign, open, reorder and recolor; each is
    /// queued through QueueCustom. After opening, NextPage is called pageNumber times, capped at
    /// the editor's page count.
    /// </summary>
    private void OpenCategoryEditor(string id = null, bool members = false, int pageNumber = 0) {
        if (_settings.Mode != LayoutMode.Custom || _view is null) return;
        var actions = new CategoryEditorActions(
            (name, color) => QueueCustom(() => {
                if (!ValidateCategoryName(name, null, out string clean)) return;
                // "N" format gives 32 hex digits without hyphens as the new category id.
                string newId = Guid.NewGuid().ToString("N");
                CommitCategoryEdit(() => _settings.CustomCategories.Add(new CustomCategory(newId, clean, color)), newId);
            }),
            (categoryId, name) => QueueCustom(() => {
                if (!ValidateCategoryName(name, categoryId, out string clean)) return;
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                if (index >= 0) CommitCategoryEdit(() => _settings.CustomCategories[index] = _settings.CustomCategories[index] with { Name = clean }, categoryId);
            }),
            categoryId => QueueCustom(() => CommitCategoryEdit(() => {
                _settings.CustomCategories.RemoveAll(c => c.Id == categoryId);
                foreach (string key in _settings.CustomAssignments.Where(p => p.Value == categoryId).Select(p => p.Key).ToArray())
                    _settings.CustomAssignments.Remove(key);
            }, null)),
            (key, categoryId) => QueueCustom(() => {
                // The current indexed-page position is captured so CommitCategoryEdit can reopen
                // the editor on the same page, and the scroll is restored after the rebuild.
                int pageNumber = Menu.CurrentPage.IsIndexedChild ? Menu.CurrentPage.Parent.CurrentIndexPage + 1 : 0;
                float scroll = _sidebar?.ScrollPosition ?? 1;
                CommitCategoryEdit(() => {
                    // A null category unassigns the mod; assignment to an id that no longer exists
                    // is ignored.
                    if (categoryId is null) _settings.CustomAssignments.Remove(key);
                    else if (_settings.CustomCategories.Any(c => c.Id == categoryId)) _settings.CustomAssignments[key] = categoryId;
                }, id, true, pageNumber);
                if (_sidebar != null) _sidebar.ScrollPosition = scroll;
            }),
            (categoryId, showMembers) => QueueCustom(() => OpenCategoryEditor(categoryId, showMembers)),
            (categoryId, direction) => QueueCustom(() => {
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                int destination = index + direction;
                if (index < 0 || destination < 0 || destination >= _settings.CustomCategories.Count) return;
                CommitCategoryEdit(() => (_settings.CustomCategories[index], _settings.CustomCategories[destination]) = (_settings.CustomCategories[destination], _settings.CustomCategories[index]), categoryId);
            }),
            (categoryId, color) => QueueCustom(() => {
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                // Only colour names present in CategoryColors.Palette are accepted.
                if (index >= 0 && CategoryColors.Palette.Any(p => p.Name == color))
                    CommitCategoryEdit(() => _settings.CustomCategories[index] = _settings.CustomCategories[index] with { ColorName = color }, categoryId);
            }));
        _categoryEditor = new CustomCategoryEditor(_view.Root, _entries, _settings, actions, id, members);
        Menu.OpenPage(_categoryEditor.Selected);
        int pages = _categoryEditor.Selected.IndexPages.Count;
        for (int i = 0; i < Math.Min(pageNumber, pages); i++) Menu.NextPage();
    }

    /// <summary>
    /// Rebuild(true) drops the current editor, so the editor is reopened afterwards at the
    /// requested category, view and page.
    /// </summary>
    private void CommitCategoryEdit(Action edit, string id, bool members = false, int pageNumber = 0) {
        edit();
        SaveSettings();
        Rebuild(true);
        OpenCategoryEditor(id, members, pageNumber);
        SetStatus("Custom categories saved");
    }

    /// <summary>
    /// Requires Custom mode and an existing list page and category for the id; otherwise nothing
    /// opens.
    /// </summary>
    private void BeginAddMod(string categoryId) {
        if (_view is null || _settings.Mode != LayoutMode.Custom || !_view.CustomLists.TryGetValue(categoryId, out Page categoryPage)) return;
        CustomCategory category = _settings.CustomCategories.FirstOrDefault(c => c.Id == categoryId);
        if (category is null) return;
        // Declared before construction so the callbacks can compare against this exact picker and
        // ignore clicks from a picker that has been replaced.
        CustomModPicker picker = null;
        picker = new CustomModPicker(categoryPage, _entries, category, key => QueueCustom(() => {
            // Adds only while this picker is current, still on screen and its category still
            // exists.
            if (ReferenceEquals(_modPicker, picker) && picker.Contains(Menu.CurrentPage) && _settings.CustomCategories.Any(c => c.Id == categoryId)) {
                _settings.CustomAssignments[key] = categoryId;
                SaveSettings();
                Rebuild(true);
                _view.OpenCustomMod(key);
                _nextSidebar = 0;
                SetStatus("Added to " + category.Name);
            }
        }), () => QueueCustom(() => {
            if (!ReferenceEquals(_modPicker, picker)) return;
            _modPicker = null;
            if (_view.CustomLists.TryGetValue(categoryId, out Page returnPage)) Menu.OpenPage(returnPage);
        }));
        _modPicker = picker;
        Menu.OpenPage(picker.Root);
        SetStatus("Select a mod to add to " + category.Name);
    }

    private bool ValidateCategoryName(string name, string id, out string clean) {
        clean = OrganizerLogic.CleanCategoryName(name);
        // Copied to a local because a lambda cannot use an out parameter.
        string candidate = clean;
        // Rejects empty names, names over 40 characters, the root's name, "Uncategorized" and a
        // duplicate of another category's name, ignoring case; the category being renamed may keep
        // its own name.
        if (clean.Length == 0 || clean.Length > 40
            || clean.Equals(_root?.Name, StringComparison.OrdinalIgnoreCase)
            || clean.Equals("Uncategorized", StringComparison.OrdinalIgnoreCase)
            || _settings.CustomCategories.Any(c => c.Id != id && c.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase))) {
            Menu.DisplayDialog("Category name", "Choose a unique name between 1 and 40 characters. Uncategorized is reserved for mods without a category.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Captures the current view and settings locations and scroll before replacing the view; with
    /// openRoot true those are ignored and the view opens at its root. Pages of the old view and
    /// settings are disposed only after the new view is open.
    /// </summary>
    private void Rebuild(bool openRoot, bool refreshImages = true) {
        if (_root is null) return;
        bool returnToView = IsOrganizationPage(Menu.CurrentPage);
        bool returnToSettings = _settingsPage?.Contains(Menu.CurrentPage) == true;
        MenuLocation settingsReturn = openRoot ? null : _settingsPage?.CaptureLocation(Menu.CurrentPage);
        MenuLocation returnLocation = openRoot ? null : _view?.CaptureLocation(Menu.CurrentPage);
        float returnScroll = _sidebar?.ScrollPosition ?? 1;
        _categoryEditor = null;
        _modPicker = null;
        OrganizerSettingsPage previousSettingsPage = _settingsPage;
        _settingsPage = null;
        OrganizedMenu old = _view;
        _view = new OrganizedMenu(_root, _entries, _settings);
        // Navigation happens only when openRoot is set or the user was on an organizer page; in
        // Original mode the real root is opened.
        if (openRoot || returnToView) {
            if (_settings.Mode == LayoutMode.Original) Menu.OpenPage(_root);
            else _view.OpenLocation(returnLocation);
            // A rebuild started from the settings page reopens settings at its previous location.
            if (!openRoot && returnToSettings) {
                OpenSettings();
                _settingsPage?.OpenLocation(settingsReturn);
            }
            if (!openRoot && _sidebar is not null) _sidebar.ScrollPosition = returnScroll;
        }
        old?.Dispose();
        previousSettingsPage?.Dispose();
        if (refreshImages) BeginImageAcquisition();
    }

    private void BeginImageAcquisition() {
        // Image work runs only in AI mode with AI categories on and entries present; in any other
        // case a running job is canceled.
        if (_images is null || !_settings.AiCategories || _settings.Mode != LayoutMode.Ai || _entries.Length == 0) {
            CancelImageAcquisition();
            return;
        }
        // Key combines the generate flag with each entry's key and saved classification, so any
        // category change or toggle starts a new job.
        string key = _settings.GenerateImages
            + "|" + string.Join("\n", _entries.Select(e => e.Info.Key + "|" + (_settings.Categories.TryGetValue(e.Info.Key, out Classification c) ? c.ToString() : "")));
        if (_imageCatalogKey == key && _imageCancellation?.IsCancellationRequested == false) return;
        CancelImageAcquisition();
        _imageCatalogKey = key;
        _imageCancellation = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = _imageCancellation.Token;
        // Items, a case-insensitive copy of the categories, the flag and the service are captured
        // in locals so the background task does not read mod fields.
        MenuItemInfo[] items = _entries.Select(e => e.Info).ToArray();
        var classifications = new Dictionary<string, Classification>(_settings.Categories, StringComparer.OrdinalIgnoreCase);
        bool generateMissing = _settings.GenerateImages;
        ModImageService service = _images;
        _imageWork = Task.Run(async () => {
            try { await service.AcquireAsync(items, classifications, generateMissing, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // Failures are reported through the queue so the status change happens on the main
                // thread; cancellation is silent.
                _uiQueue.Enqueue(() => SetStatus("Images need attention\nTap for details", error.GetBaseException().Message));
            }
        }, token);
    }

    /// <summary>
    /// Fields are cleared before canceling; the token source is disposed at once if the job is
    /// finished, otherwise after the job completes, so the running task never sees it disposed.
    /// </summary>
    private void CancelImageAcquisition() {
        System.Threading.CancellationTokenSource cancellation = _imageCancellation;
        Task work = _imageWork;
        _imageCancellation = null;
        _imageWork = null;
        _imageCatalogKey = null;
        if (cancellation is null) return;
        cancellation.Cancel();
        if (work is null || work.IsCompleted) cancellation.Dispose();
        else work.ContinueWith(_ => cancellation.Dispose(), System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Harmony prefix; the ref parameter lets RootMenuBridge substitute the page before OpenPage
    /// runs, with organizing enabled in every mode except Original.
    /// </summary>
    private static void PrepareRoot(ref Page page) {
        if (_instance?._root is not null) page = _instance._rootBridge.Prepare(page, _instance._root, _instance._settings.Mode != LayoutMode.Original);
    }

    /// <summary>
    /// Harmony postfix; passes Menu.OpenPage so the bridge can open the view's root after the
    /// original call.
    /// </summary>
    private static void RedirectRoot(Page page) {
        if (_instance?._view is null || _instance._root is null) return;
        _instance._rootBridge.AfterOpen(page, _instance._root, _instance._view.Root, _instance._settings.Mode != LayoutMode.Original, Menu.OpenPage);
    }

    /// <summary>
    /// Returning false skips the original OpenParentPage and opens the view's parent page instead;
    /// true lets BoneMenu handle Back normally.
    /// </summary>
    private static bool ReturnToCategory() {
        if (_instance?._view is not null && _instance._settings.Mode != LayoutMode.Original && Menu.CurrentPage is not null && _instance._view.TryGetParent(Menu.CurrentPage, out Page parent)) {
            _instance._rootBridge.ReturnTo(parent, _instance._root, Menu.OpenPage);
            return false;
        }
        return true;
    }
    /// <summary>
    /// The AI button stops running research; otherwise it switches to AI mode and researches only
    /// mods without saved categories.
    /// </summary>
    private void StartAi() {
        if (_research.IsRunning) { StopResearch(); return; }
        Select(LayoutMode.Ai);
        StartResearch(false);
    }

    private void StopResearch() {
        if (!_research.IsRunning) { SetStatus("No research running"); return; }
        _research.Stop();
        SetStatus("Canceling research...");
        _nextSidebar = 0;
    }

    /// <summary>
    /// A refresh researches every entry; otherwise only entries OrganizerLogic.PendingResearch
    /// selects from those without saved categories. Research is offered only on Windows.
    /// </summary>
    private void StartResearch(bool refreshAll) {
        if (_research.IsRunning) { SetStatus("Research already running"); return; }
        RefreshCatalog(rebuild: false);
        if (_entries.Length == 0) { SetStatus("No mod pages yet"); return; }
        MenuItemInfo[] pending = refreshAll
            ? _entries.Select(e => e.Info).ToArray()
            : OrganizerLogic.PendingResearch(_entries.Select(e => e.Info), _settings.Categories);
        if (pending.Length == 0) {
            SetStatus("All mods already researched", "Your saved categories are ready. Refresh all research in Settings requests a new review.");
            return;
        }
        if (!OperatingSystem.IsWindows()) {
            SetStatus("Codex needs a Windows PC", "This build uses the locally installed Windows Codex App Server, the same PC connection method used by BoneAI.");
            ShowDetails();
            return;
        }

        _research.Start(pending, (items, token) => _codex.ResearchAsync(items, token));
        SetStatus("Connecting to Codex...");
        _nextSidebar = 0;
    }

    /// <summary>
    /// GetResult rethrows the task's exception, including cancellation. Each id gets evidence for
    /// itself or, failing that, for a batch item with the same ModName and Author; with no evidence
    /// the category becomes "Other". An id absent from the batch makes First throw and ends in the
    /// general catch.
    /// </summary>
    private void FinishResearch(ResearchCompletion completion) {
        try {
            string raw = completion.Task.GetAwaiter().GetResult();
            if (completion.Canceled) {
                SetStatus("Research canceled");
                return;
            }
            MenuItemInfo[] batch = completion.Items;
            ResearchResult result = OrganizerLogic.ParseResearch(raw, batch);
            foreach (AiGroup group in result.Groups) {
                foreach (int id in group.Ids) {
                    MenuItemInfo item = batch.First(i => i.Id == id);
                    HashSet<int> siblingIds = batch.Where(i => i.ModName == item.ModName && i.Author == item.Author)
                        .Select(i => i.Id).ToHashSet();
                    ModEvidence evidence = result.Evidence.FirstOrDefault(e => e.Id == id)
                        ?? result.Evidence.FirstOrDefault(e => siblingIds.Contains(e.Id));
                    var classification = new Classification(
                        evidence is null ? "Other" : group.Name,
                        evidence?.Url ?? "",
                        evidence?.Description ?? "No verified source was found.");
                    _settings.Categories[item.Key] = classification;
                    _researchCache?.Remember(item, classification);
                }
            }
            try { _researchCache?.Save(); } catch (Exception error) { Warn(error); }
            // Restore runs after the cache is saved so entries whose results are cached also
            // receive categories.
            _researchCache?.Restore(_entries.Select(e => e.Info), _settings.Categories);
            SaveSettings();
            // The raw response is kept beside the settings, and the HTML report is rewritten
            // before the view rebuilds.
            File.WriteAllText(Path.Combine(DataDirectory, "last-research.json"), raw);
            WriteResearchReport();
            Rebuild(false);
            SetStatus("AI categories saved", "Researched " + batch.Length + " menu entries in the background. Your current mode is unchanged. ABC and AI use the saved categories. Sources are in " + Path.Combine(DataDirectory, "research.html"));
        } catch (OperationCanceledException) {
            SetStatus("Research canceled");
        } catch (Exception ex) {
            SetStatus("AI needs attention\nTap for details", ex.GetBaseException().Message);
            LoggerInstance.Warning("AI reorganize: " + ex.GetBaseException().Message);
        }
    }

    private void ShowLogin(DeviceLogin login) {
        // A sign-in prompt is only meaningful while its research job still owns the menu.
        if (!_research.IsRunning) return;
        // The code is copied to the clipboard; the sign-in URL is opened only when
        // CodexConnection.IsLoginUrl accepts it, and the dialog's other button stops research.
        GUIUtility.systemCopyBuffer = login.Code;
        Menu.DisplayDialog("Sign in to Codex",
            "Code: " + login.Code + "\n\nThe code is copied. Open the sign-in page and finish signing in. Your mod research will continue automatically.",
            null,
            () => { if (CodexConnection.IsLoginUrl(login.Url)) Application.OpenURL(login.Url); },
            StopResearch);
    }

    /// <summary>
    /// The open button appears only when research.html exists; the local path becomes a file URI
    /// through Uri.AbsoluteUri.
    /// </summary>
    private void ShowDetails() {
        string report = Path.Combine(DataDirectory, "research.html");
        Menu.DisplayDialog("Order", _details, null,
            File.Exists(report) ? () => Application.OpenURL(new Uri(report).AbsoluteUri) : null, null);
    }

    /// <summary>
    /// Null details leave the previous details text in place.
    /// </summary>
    private void SetStatus(string status, string? details = null) { _status = status; if (details != null) _details = details; }

    internal static string HtmlEncode(string value) => System.Net.WebUtility.HtmlEncode(value);

    /// <summary>
    /// Missing or broken fields are repaired after reading, even with no file. Card size rounds to
    /// tens with banker's rounding then clamps to 70-100: 84 becomes 80, 85 becomes 80, 46 becomes
    /// 70. Saved paths keep at most 16 non-blank names, negative pages become 0 and a non-finite
    /// scroll becomes 1. Any exception resets all settings to defaults.
    /// </summary>
    private void LoadSettings() {
        try {
            if (File.Exists(SettingsPath)) _settings = JsonSerializer.Deserialize<OrganizerSettings>(File.ReadAllText(SettingsPath)) ?? new OrganizerSettings();
            if (!Enum.IsDefined(typeof(LayoutMode), _settings.Mode)) _settings.Mode = LayoutMode.Alphabetical;
            _settings.CardSizePercent = Math.Clamp((int)Math.Round(_settings.CardSizePercent / 10.0) * 10, 70, 100);
            _settings.CardsPerPage = OrganizerLogic.CardPageSize(_settings.CardsPerPage);
            _settings.LastPositions = (_settings.LastPositions ?? new()).Where(p => Enum.IsDefined(typeof(LayoutMode), p.Key) && p.Value?.Path is not null)
                .ToDictionary(p => p.Key, p => p.Value with {
                    Path = p.Value.Path.Where(name => !string.IsNullOrWhiteSpace(name)).Take(16).ToArray(),
                    PageNumber = Math.Max(0, p.Value.PageNumber), Scroll = float.IsFinite(p.Value.Scroll) ? Math.Clamp(p.Value.Scroll, 0, 1) : 1
                });
            _settings.Categories ??= new(); _settings.CustomOrder = (_settings.CustomOrder ?? new()).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settings.CustomCategories = (_settings.CustomCategories ?? new()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Name)).DistinctBy(c => c.Id).ToList();
            _settings.CustomAssignments = (_settings.CustomAssignments ?? new()).Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // Only classifications whose category appears in OrganizerLogic.Categories survive;
            // null source and description become empty strings, and keys become case-insensitive.
            _settings.Categories = _settings.Categories.Where(p => p.Value != null && OrganizerLogic.Categories.Contains(p.Value.Category))
                .ToDictionary(p => p.Key, p => p.Value with { Source = p.Value.Source ?? "", Description = p.Value.Description ?? "" }, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) { _settings = new OrganizerSettings(); LoggerInstance.Warning("Could not read organizer settings: " + ex.Message); }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the real file, so an interrupted write leaves
    /// the previous settings in place; failures are only logged.
    /// </summary>
    private void SaveSettings() {
        try {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsPath + ".tmp", JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(SettingsPath + ".tmp", SettingsPath, true);
        }
        catch (Exception ex) { LoggerInstance.Warning("Could not save organizer settings: " + ex.Message); }
    }

    /// <summary>
    /// One row per current entry with a saved category; all text is HTML-encoded and a link is
    /// emitted only for an absolute https source, otherwise "Unverified".
    /// </summary>
    private void WriteResearchReport() {
        var rows = new System.Text.StringBuilder();
        foreach (MenuItemInfo item in _entries.Select(e => e.Info).Where(i => _settings.Categories.ContainsKey(i.Key))) {
            Classification record = _settings.Categories[item.Key];
            string link = Uri.TryCreate(record.Source, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps
                ? "<a href=\"" + HtmlEncode(record.Source) + "\">Source</a>" : "Unverified";
            rows.Append("<tr><td>").Append(HtmlEncode(item.Name)).Append("</td><td>")
                .Append(HtmlEncode(record.Category)).Append("</td><td>")
                .Append(HtmlEncode(record.Description)).Append("</td><td>")
                .Append(link).Append("</td></tr>");
        }
        File.WriteAllText(Path.Combine(DataDirectory, "research.html"),
            "<!doctype html><meta charset=utf-8><title>BoneMenu research</title><style>body{font:16px system-ui;background:#101a23;color:#e7f1f8;margin:40px}table{border-collapse:collapse}td,th{padding:16px;border-bottom:1px solid #334650;text-align:left}a{color:#56d9ff}</style><h1>BoneMenu mod categories</h1><table><tr><th>Mod menu</th><th>Category</th><th>What it does</th><th>Research</th></tr>" + rows + "</table>");
    }

    /// <summary>
    /// Logs at most one warning per 15 seconds; warnings inside that window are dropped.
    /// </summary>
    private void Warn(Exception ex) { if (Time.unscaledTime < _nextWarning) return; _nextWarning = Time.unscaledTime + 15; LoggerInstance.Warning("Organizer menu: " + ex.Message); }

    /// <summary>
    /// Position and settings are saved first; _instance is cleared before reopening the root so the
    /// patched OpenPage passes _root through unchanged, and the patches are removed last.
    /// </summary>
    public override void OnDeinitializeMelon() {
        RememberCurrentPosition();
        SaveSettings();
        _research.Dispose();
        CancelImageAcquisition();
        Menu.OnPageOpened -= OnPageOpened;
        _instance = null;
        if (IsOrganizationPage(Menu.CurrentPage) && _root is not null) Menu.OpenPage(_root);
        _tiles?.Dispose();
        _sidebar?.Dispose();
        _view?.Dispose();
        _settingsPage?.Dispose();
        _images?.Dispose();
        _codex?.Dispose();
        HarmonyInstance.UnpatchSelf();
    }
}
