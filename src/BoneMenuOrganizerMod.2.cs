using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace BoneMenuOrganizer;

public sealed class BoneMenuOrganizerMod : MelonMod
{
    private static BoneMenuOrganizerMod? _instance;
    private readonly ConcurrentQueue<Action> _uiQueue = new();
    private OrganizerSettings _settings = new();
    private Page? _root;
    private Page? _aiRoot;
    private OrganizedMenu? _view;
    private CustomCategoryEditor? _categoryEditor;
    private CustomModPicker? _modPicker;
    private OrganizerSettingsPage? _settingsPage;
    private OrderSidebar? _sidebar;
    private AiTileGrid? _tiles;
    private ModImageService? _images;
    private CancellationTokenSource? _imageCancellation;
    private Task? _imageWork;
    private CodexConnection? _codex;
    private MenuEntry[] _entries = Array.Empty<MenuEntry>();
    private MenuItemInfo[] _snapshot = Array.Empty<MenuItemInfo>();
    private Task<string>? _research;
    private CancellationTokenSource? _researchCancellation;
    private string _status = "Categories ready";
    private string _details = "ABC sorts mods A-Z inside categories. AI researches what each mod does and saves its category. Creator groups mods by author. Regular restores the normal BoneMenu view. Custom shows a manual mod list: use the arrows beside a mod to move it up or down. Your order is saved automatically.";
    private float _nextScan;
    private float _nextSidebar;
    private float _nextWarning;
    private float _nextOwnerScan;

    private static string DataDirectory => Path.Combine(MelonEnvironment.UserDataDirectory, "BoneMenuOrganizer");
    private static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public override void OnInitializeMelon()
    {
        _instance = this;
        LoadSettings();
        _sidebar = new OrderSidebar(
            () => Select(LayoutMode.Alphabetical),
            StartAi,
            () => Select(LayoutMode.Creator),
            () => Select(LayoutMode.Original),
            ShowDetails,
            () => Select(LayoutMode.Custom),
            (key, direction) => _uiQueue.Enqueue(() => MoveCustom(key, direction)),
            () => OpenCategoryEditor(),
            id => QueueCustom(() => BeginAddMod(id)),
            OpenSettings);
        _tiles = new AiTileGrid();
        _images = new ModImageService(DataDirectory);
        // Image status appears only while no research is running. Codex status, below, appears
        // only while research is running, so the two never overwrite each other.
        _images.Status += message => _uiQueue.Enqueue(() => { if (_research == null) SetStatus("Image cards\nTap for details", message); });
        _codex = new CodexConnection(DataDirectory);
        _codex.Status += message => _uiQueue.Enqueue(() => { if (_research != null) SetStatus(message); });
        _codex.LoginRequired += login => _uiQueue.Enqueue(() => ShowLogin(login));

        HarmonyInstance.Patch(
            AccessTools.Method(typeof(Menu), "OpenPage"),
            prefix: new HarmonyMethod(typeof(BoneMenuOrganizerMod), nameof(RedirectRoot)));
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(Menu), "OpenParentPage"),
            prefix: new HarmonyMethod(typeof(BoneMenuOrganizerMod), nameof(ReturnToCategory)));

        LoggerInstance.Msg("Bonelib Organization 1.5.0 loaded: right-side controls with VR hit targets, categorized mod view, Codex App Server.");
    }

    public override void OnUpdate()
    {
        // Background tasks and menu callbacks only enqueue work here. BoneMenu and Unity calls
        // then run on the main thread during OnUpdate. One failing action is logged and the rest
        // of the queue still runs.
        while (_uiQueue.TryDequeue(out Action? action))
        {
            try { action(); } catch (Exception ex) { Warn(ex); }
        }

        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 1f;
            try { RefreshCatalog(); } catch (Exception ex) { Warn(ex); }
        }

        if (_research is { IsCompleted: true } completed)
            FinishResearch(completed);

        if (Time.unscaledTime >= _nextSidebar)
        {
            _nextSidebar = Time.unscaledTime + 0.15f;
            try { _sidebar?.Update(IsOrganizationPage(Menu.CurrentPage), _settings.Mode, _research != null, _status, _view); }
            catch (Exception ex) { Warn(ex); }
            try { _tiles?.Update(_settings.Mode == LayoutMode.Ai && _settings.AiCategories, _view, _settings.CardSizePercent, item => _images?.TryGet(item, _settings.GenerateImages)); }
            catch (Exception ex) { Warn(ex); }
        }
    }

    private void RefreshCatalog(bool force = false)
    {
        if (Page.Root == null)
            return;
        if (_root != Page.Root)
        {
            // A new BoneMenu root means any running research describes pages that no longer exist.
            // FinishResearch also compares _aiRoot against _root and discards the result.
            _researchCancellation?.Cancel();
            _root = Page.Root;
            force = true;
        }

        var current = OrganizedMenu.AllElements(_root).ToArray();
        // An element counts as changed when its position, object identity or display name differs
        // from the cached entry. Either condition triggers a full recapture.
        bool changed = current.Length != _entries.Length ||
            current.Where((element, index) => index >= _entries.Length ||
                !ReferenceEquals(element, _entries[index].Element) ||
                OrganizerLogic.PlainName(element.ElementName) != _entries[index].Info.Name).Any();
        // While any entry still has an unknown author, entries are recaptured at most every 15
        // seconds, in case the owner can be resolved later.
        bool needOwner = Time.unscaledTime >= _nextOwnerScan &&
            _entries.Any(e => e.Info.Author == "Unknown creator");
        if (!force && !changed && !needOwner)
            return;
        _nextOwnerScan = Time.unscaledTime + 15;
        var captured = OrganizedMenu.Capture(_root);
        // A recapture can change author or other info without changing the elements, so the view
        // is rebuilt only if some Info value differs.
        bool different = captured.Length != _entries.Length ||
            captured.Where((entry, index) => index >= _entries.Length || entry.Info != _entries[index].Info).Any();
        _entries = captured;
        if (force || changed || different)
            Rebuild(false);
    }

    private bool IsOrganizationPage(Page? page) => page != null && (
        OrganizedMenu.LogicalPage(page) == _root ||
        _view?.Contains(page) == true ||
        _categoryEditor?.Contains(page) == true ||
        _modPicker?.Contains(page) == true ||
        _settingsPage?.Contains(page) == true);

    private void OpenSettings()
    {
        if (_view == null || _root == null)
            return;
        // Alphabetical mode has no separate root, so the settings page returns to the BoneMenu
        // root.
        var returnTo = _settings.Mode == LayoutMode.Alphabetical ? _root : _view.Root;
        _settingsPage = new OrganizerSettingsPage(returnTo, _settings,
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.AiCategories = value)),
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.GenerateImages = value)),
            value => _uiQueue.Enqueue(() => ChangeSettings(() => _settings.CardSizePercent = value, false)));
        Menu.OpenPage(_settingsPage.Selected);
    }

    private void ChangeSettings(Action change, bool refreshImages = true)
    {
        change();
        SaveSettings();
        if (refreshImages)
            BeginImageAcquisition();
        // Setting _nextSidebar to 0 forces the sidebar to redraw on the next frame instead of
        // waiting up to 0.15 s.
        _nextSidebar = 0;
        SetStatus("Organizer settings saved");
    }

    private void Select(LayoutMode mode)
    {
        _researchCancellation?.Cancel();
        _settings.Mode = mode;
        SaveSettings();
        RefreshCatalog();
        Rebuild(true);
        SetStatus(mode switch
        {
            LayoutMode.Custom => "Edit categories or move mods with arrows",
            LayoutMode.Creator => "Grouped by creator",
            LayoutMode.Original => "Original order",
            _ => "A-Z in categories"
        });
    }

    private void MoveCustom(string key, int direction)
    {
        if (_settings.Mode != LayoutMode.Custom || _view == null || Menu.CurrentPage == null)
            return;
        var customList = _view.CustomLists.FirstOrDefault(p => _view.CustomListOrders[p.Key].Contains(key, StringComparer.OrdinalIgnoreCase));
        if (customList.Value == null)
            return;
        var element = _view.CustomRows.First(p => string.Equals(p.Value, key, StringComparison.OrdinalIgnoreCase)).Key;
        int sourcePage = OrganizedMenu.PageNumberForElement(customList.Value, element);
        var order = _view.CustomListOrders[customList.Key].ToList();
        if (OrganizerLogic.MoveCustom(order, key, direction) < 0)
            return;
        float scroll = _sidebar?.ScrollPosition ?? 1f;
        // The edited group order comes first and the older order follows. Distinct keeps the first
        // occurrence, so the new positions win and keys outside this group keep their saved place.
        _settings.CustomOrder = OrganizerLogic.ApplyCustomGroupOrder(_view.CustomOrder, order).Concat(_settings.CustomOrder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        SaveSettings();
        Rebuild(true);
        int collision = _view.OpenCustomMod(key);
        if (_sidebar != null)
            _sidebar.ScrollPosition = sourcePage == collision ? scroll : direction > 0 ? 1 : 0;
        _nextSidebar = 0;
        SetStatus("Custom order saved");
    }

    private void QueueCustom(Action action) => _uiQueue.Enqueue(() => { if (_settings.Mode == LayoutMode.Custom) action(); });

    private void OpenCategoryEditor(string? id = null, bool members = false, int pageNumber = 0)
    {
        if (_settings.Mode != LayoutMode.Custom || _view == null)
            return;
        var actions = new CategoryEditorActions(
            (name, color) => QueueCustom(() =>
            {
                if (!ValidateCategoryName(name, null, out string clean))
                    return;
                string newId = Guid.NewGuid().ToString("N");
                CommitCategoryEdit(() => _settings.CustomCategories.Add(new CustomCategory(newId, clean, color)), newId);
            }),
            (categoryId, name) => QueueCustom(() =>
            {
                if (!ValidateCategoryName(name, categoryId, out string clean))
                    return;
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                if (index >= 0)
                    CommitCategoryEdit(() => _settings.CustomCategories[index] = _settings.CustomCategories[index] with { Name = clean }, categoryId);
            }),
            categoryId => QueueCustom(() =>
            {
                CommitCategoryEdit(() =>
                {
                    _settings.CustomCategories.RemoveAll(c => c.Id == categoryId);
                    // The keys are copied with ToArray first because the dictionary is modified
                    // inside the loop. A deleted category leaves its mods unassigned.
                    foreach (string key in _settings.CustomAssignments.Where(p => p.Value == categoryId).Select(p => p.Key).ToArray())
                        _settings.CustomAssignments.Remove(key);
                }, null);
            }),
            (key, categoryId) => QueueCustom(() =>
            {
                // The page number is 1-based for indexed child pages and 0 otherwise. The reopened
                // editor advances that many pages, capped at its page count.
                int sourcePage = Menu.CurrentPage.IsIndexedChild ? Menu.CurrentPage.Parent.CurrentIndexPage + 1 : 0;
                float scroll = _sidebar?.ScrollPosition ?? 1;
                CommitCategoryEdit(() =>
                {
                    if (categoryId == null)
                        _settings.CustomAssignments.Remove(key);
                    else if (_settings.CustomCategories.Any(c => c.Id == categoryId))
                        _settings.CustomAssignments[key] = categoryId;
                }, id, true, sourcePage);
                if (_sidebar != null)
                    _sidebar.ScrollPosition = scroll;
            }),
            (categoryId, showMembers) => QueueCustom(() => OpenCategoryEditor(categoryId, showMembers)),
            (categoryId, direction) => QueueCustom(() =>
            {
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                int destination = index + direction;
                // A move past either end of the list is ignored.
                if (index < 0 || destination < 0 || destination >= _settings.CustomCategories.Count)
                    return;
                CommitCategoryEdit(() => (_settings.CustomCategories[index], _settings.CustomCategories[destination]) =
                    (_settings.CustomCategories[destination], _settings.CustomCategories[index]), categoryId);
            }),
            (categoryId, color) => QueueCustom(() =>
            {
                int index = _settings.CustomCategories.FindIndex(c => c.Id == categoryId);
                if (index >= 0 && CategoryColors.Palette.Any(p => p.Name == color))
                    CommitCategoryEdit(() => _settings.CustomCategories[index] = _settings.CustomCategories[index] with { ColorName = color }, categoryId);
            }));
        _categoryEditor = new CustomCategoryEditor(_view.Root, _entries, _settings, actions, id, members);
        Menu.OpenPage(_categoryEditor.Selected);
        int pageCount = _categoryEditor.Selected.IndexPages.Count;
        for (int i = 0; i < Math.Min(pageNumber, pageCount); i++)
            Menu.NextPage();
    }

    private void CommitCategoryEdit(Action edit, string? id, bool members = false, int pageNumber = 0)
    {
        edit();
        SaveSettings();
        Rebuild(true);
        OpenCategoryEditor(id, members, pageNumber);
        SetStatus("Custom categories saved");
    }

    private void BeginAddMod(string categoryId)
    {
        if (_view == null || _settings.Mode != LayoutMode.Custom || !_view.CustomLists.TryGetValue(categoryId, out Page? sourcePage))
            return;
        var category = _settings.CustomCategories.FirstOrDefault(c => c.Id == categoryId);
        if (category == null)
            return;
        CustomModPicker? picker = null;
        picker = new CustomModPicker(sourcePage, _entries, category, selectedKey =>
        {
            QueueCustom(() =>
            {
                // A stale picker, or one whose page is no longer shown, ignores the selection.
                if (_modPicker != picker || !picker.Contains(Menu.CurrentPage))
                    return;
                if (!_settings.CustomCategories.Any(c => c.Id == categoryId))
                    return;
                _settings.CustomAssignments[selectedKey] = categoryId;
                SaveSettings();
                Rebuild(true);
                _view.OpenCustomMod(selectedKey);
                _nextSidebar = 0;
                SetStatus($"Added to {category.Name}");
            });
        }, () => QueueCustom(() =>
        {
            if (_modPicker != picker)
                return;
            _modPicker = null;
            if (_view.CustomLists.TryGetValue(categoryId, out var page))
                Menu.OpenPage(page);
        }));
        _modPicker = picker;
        Menu.OpenPage(picker.Root);
        SetStatus($"Select a mod to add to {category.Name}");
    }

    private bool ValidateCategoryName(string name, string? id, out string clean)
    {
        clean = OrganizerLogic.CleanCategoryName(name);
        string candidate = clean;
        // A name must be 1..40 characters, must not equal the root page name or "Uncategorized",
        // and must be unique ignoring case. The category being renamed is excluded from the
        // uniqueness check.
        bool valid = clean.Length is > 0 and <= 40 &&
            !clean.Equals(_root?.Name, StringComparison.OrdinalIgnoreCase) &&
            !clean.Equals("Uncategorized", StringComparison.OrdinalIgnoreCase) &&
            !_settings.CustomCategories.Any(c => c.Id != id && c.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase));
        if (!valid)
            Menu.DisplayDialog("Category name",
                "Choose a unique name between 1 and 40 characters. Uncategorized is reserved for mods without a category.");
        return valid;
    }

    private void Rebuild(bool openRoot)
    {
        if (_root == null)
            return;
        // This must be read before the editors and the view are replaced. IsOrganizationPage
        // consults them, and they are cleared on the next lines.
        bool wasOrganizing = IsOrganizationPage(Menu.CurrentPage);
        _categoryEditor = null;
        _modPicker = null;
        _settingsPage = null;
        var old = _view;
        _view = new OrganizedMenu(_root, _entries, _settings);
        if (openRoot || wasOrganizing)
            Menu.OpenPage(_settings.Mode == LayoutMode.Alphabetical ? _root : _view.Root);
        // The old view is disposed only after the new one exists and has been opened, so the open
        // page is never one that was just disposed.
        old?.Dispose();
        BeginImageAcquisition();
    }

    private void BeginImageAcquisition()
    {
        CancelImageAcquisition();
        if (_images == null || !_settings.AiCategories || _settings.Mode != LayoutMode.Ai || _entries.Length == 0)
            return;
        _imageCancellation = new();
        var token = _imageCancellation.Token;
        var items = _entries.Select(e => e.Info).ToArray();
        // The background task gets its own case-insensitive copy, so main-thread edits to
        // _settings.Categories cannot change it mid-run.
        var classifications = new Dictionary<string, Classification>(_settings.Categories, StringComparer.OrdinalIgnoreCase);
        bool generateMissing = _settings.GenerateImages;
        var service = _images;
        _imageWork = Task.Run(async () =>
        {
            try { await service.AcquireAsync(items, classifications, generateMissing, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _uiQueue.Enqueue(() => SetStatus("Images need attention\nTap for details", ex.GetBaseException().Message)); }
        }, token);
    }

    /// <summary>
    /// The fields are cleared first so a following BeginImageAcquisition starts clean. The token
    /// source is disposed only once the running task has finished, because that task may still be
    /// observing the token.
    /// </summary>
    private void CancelImageAcquisition()
    {
        var cancellation = _imageCancellation;
        var work = _imageWork;
        _imageCancellation = null;
        _imageWork = null;
        if (cancellation == null)
            return;
        cancellation.Cancel();
        if (work == null || work.IsCompleted)
            cancellation.Dispose();
        else
            work.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// This is a Harmony prefix on Menu.OpenPage. Because the page is passed by ref, the prefix can
    /// swap the target. A null target, or any page that logically belongs to the BoneMenu root, is
    /// replaced with the organized root. In Alphabetical mode, or before a view exists, the
    /// requested page is left unchanged.
    /// </summary>
    private static void RedirectRoot(ref Page page)
    {
        var self = _instance;
        if (self?._view == null || self._settings.Mode == LayoutMode.Alphabetical)
            return;
        if (page == null || OrganizedMenu.LogicalPage(page) == self._root)
            page = self._view.Root;
    }

    /// <summary>
    /// This is a Harmony prefix on Menu.OpenParentPage. Returning false skips the original method,
    /// so Back from a page inside the organized view returns to its category. Returning true lets
    /// BoneMenu handle Back normally.
    /// </summary>
    private static bool ReturnToCategory()
    {
        var self = _instance;
        if (self?._view != null && self._settings.Mode != LayoutMode.Alphabetical && Menu.CurrentPage != null &&
            self._view.TryGetParent(Menu.CurrentPage, out Page? category))
        {
            Menu.OpenPage(category);
            return false;
        }
        return true;
    }

    private void StartAi()
    {
        if (_research != null)
        {
            _researchCancellation?.Cancel();
            SetStatus("Canceling research...");
            return;
        }
        RefreshCatalog(true);
        if (_entries.Length == 0)
        {
            SetStatus("No mod pages yet");
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            SetStatus("Codex needs a Windows PC", "This build uses the locally installed Windows Codex App Server, the same PC connection method used by BoneAI.");
            ShowDetails();
            return;
        }

        _researchCancellation?.Dispose();
        _researchCancellation = new();
        _snapshot = _entries.Select(e => e.Info).ToArray();
        _aiRoot = _root;
        var snapshot = _snapshot;
        var token = _researchCancellation.Token;
        _research = Task.Run(() => _codex!.ResearchAsync(snapshot, token));
        SetStatus("Connecting to Codex...");
    }

    private void FinishResearch(Task<string> task)
    {
        _research = null;
        try
        {
            string output = task.GetAwaiter().GetResult();
            // The result is discarded if the root changed or the user canceled while the Codex
            // call was running.
            if (_aiRoot != _root || _researchCancellation?.IsCancellationRequested == true)
                return;
            var result = OrganizerLogic.ParseResearch(output, _snapshot);
            foreach (var group in result.Groups)
                foreach (int id in group.Ids)
                {
                    var item = _snapshot.First(i => i.Id == id);
                    var siblingIds = _snapshot.Where(i => i.ModName == item.ModName && i.Author == item.Author)
                        .Select(i => i.Id).ToHashSet();
                    // If a menu entry has no evidence of its own, evidence for any entry with the
                    // same mod name and author is used. With no evidence at all, the entry falls
                    // back to "Other".
                    var evidence = result.Evidence.FirstOrDefault(e => e.Id == id) ??
                        result.Evidence.FirstOrDefault(e => siblingIds.Contains(e.Id));
                    _settings.Categories[item.Key] = new Classification(
                        evidence is null ? "Other" : group.Name,
                        evidence?.Url ?? "",
                        evidence?.Description ?? "No verified source was found.");
                }
            _settings.Mode = LayoutMode.Ai;
            SaveSettings();
            File.WriteAllText(Path.Combine(DataDirectory, "last-research.json"), output);
            WriteResearchReport();
            Rebuild(true);
            SetStatus("AI categories saved", $"Researched {_snapshot.Length} menu entries. Categories are saved for future launches. ABC keeps these categories and sorts their mod names A-Z. Sources are in {Path.Combine(DataDirectory, "research.html")}");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Research canceled");
        }
        catch (Exception ex)
        {
            SetStatus("AI needs attention\nTap for details", ex.GetBaseException().Message);
            LoggerInstance.Warning("AI reorganize: " + ex.GetBaseException().Message);
        }
        finally
        {
            // The snapshot is cleared only here, after WriteResearchReport has read it.
            _snapshot = Array.Empty<MenuItemInfo>();
            _aiRoot = null;
        }
    }

    private void ShowLogin(DeviceLogin login)
    {
        if (_research == null || _researchCancellation?.IsCancellationRequested == true)
            return;
        GUIUtility.systemCopyBuffer = login.Code;
        Menu.DisplayDialog("Sign in to Codex",
            $"Code: {login.Code}\n\nThe code is copied. Open the sign-in page and finish signing in. Your mod research will continue automatically.",
            null, () => { if (CodexConnection.IsLoginUrl(login.Url)) Application.OpenURL(login.Url); }, () => _researchCancellation?.Cancel());
    }

    private void ShowDetails()
    {
        string report = Path.Combine(DataDirectory, "research.html");
        Menu.DisplayDialog("Order", _details, null, File.Exists(report) ? () => Application.OpenURL(new Uri(report).AbsoluteUri) : null);
    }

    private void SetStatus(string status, string? details = null)
    {
        _status = status;
        if (details != null)
            _details = details;
    }

    private void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                _settings = JsonSerializer.Deserialize<OrganizerSettings>(File.ReadAllText(SettingsPath)) ?? new();
            // The file may hold a number outside the enum, so any undefined mode falls back to
            // Alphabetical.
            if (!Enum.IsDefined(typeof(LayoutMode), _settings.Mode))
                _settings.Mode = LayoutMode.Alphabetical;
            // The card size is snapped to a multiple of 10, then clamped to 70..100. For example,
            // 84 becomes 80 and 140 becomes 100. Math.Round uses banker's rounding, so 85 gives
            // 8.5, rounds to 8, and becomes 80, while 95 gives 9.5, rounds to 10, and becomes 100.
            _settings.CardSizePercent = Math.Clamp((int)Math.Round(_settings.CardSizePercent / 10d) * 10, 70, 100);
            _settings.Categories ??= new();
            _settings.CustomOrder = (_settings.CustomOrder ?? new()).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settings.CustomCategories = (_settings.CustomCategories ?? new()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Name)).DistinctBy(c => c.Id).ToList();
            _settings.CustomAssignments = (_settings.CustomAssignments ?? new()).Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value!, StringComparer.OrdinalIgnoreCase);
            // Classifications whose category is not in the known list are dropped. Null Source and
            // Description values become empty strings.
            _settings.Categories = _settings.Categories
                .Where(p => p.Value != null && OrganizerLogic.Categories.Contains(p.Value.Category))
                .ToDictionary(p => p.Key, p => p.Value! with { Source = p.Value!.Source ?? "", Description = p.Value!.Description ?? "" }, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _settings = new();
            LoggerInstance.Warning("Could not read organizer settings: " + ex.Message);
        }
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // The settings are written to a temporary file and then moved over the real one, so an
            // interrupted write leaves the previous settings file intact.
            File.WriteAllText(SettingsPath + ".tmp", JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(SettingsPath + ".tmp", SettingsPath, true);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Could not save organizer settings: " + ex.Message);
        }
    }

    internal static string Encode(string value) => WebUtility.HtmlEncode(value);

    private void WriteResearchReport()
    {
        var rows = _snapshot.Select(item =>
        {
            var c = _settings.Categories[item.Key];
            // Only absolute https sources become links. Everything else is shown as unverified
            // text.
            string source = Uri.TryCreate(c.Source, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
                ? $"<a href=\"{Encode(c.Source)}\">Source</a>"
                : "Unverified";
            return $"<tr><td>{Encode(item.Name)}</td><td>{Encode(c.Category)}</td><td>{Encode(c.Description)}</td><td>{source}</td></tr>";
        });
        File.WriteAllText(Path.Combine(DataDirectory, "research.html"),
            "<!doctype html><meta charset=utf-8><title>BoneMenu research</title><style>" +
            "body{font:16px system-ui;background:#101a23;color:#e7f1f8;margin:40px}table{border-collapse:collapse}" +
            "td,th{padding:16px;border-bottom:1px solid #334650;text-align:left}a{color:#56d9ff}</style>" +
            "<h1>BoneMenu mod categories</h1><table><tr><th>Mod menu</th><th>Category</th><th>What it does</th><th>Research</th></tr>" +
            string.Concat(rows) + "</table>");
    }

    /// <summary>
    /// Warnings are throttled to one every 15 seconds, since the per-frame update paths can fail
    /// repeatedly.
    /// </summary>
    private void Warn(Exception ex)
    {
        if (Time.unscaledTime < _nextWarning)
            return;
        _nextWarning = Time.unscaledTime + 15;
        LoggerInstance.Warning("Organizer menu: " + ex.Message);
    }

    public override void OnDeinitializeMelon()
    {
        _researchCancellation?.Cancel();
        CancelImageAcquisition();
        // _instance is cleared before opening the root, so both prefixes see no instance and pass
        // the call straight through.
        _instance = null;
        if (IsOrganizationPage(Menu.CurrentPage) && _root != null)
            Menu.OpenPage(_root);
        _tiles?.Dispose();
        _sidebar?.Dispose();
        _view?.Dispose();
        _images?.Dispose();
        _codex?.Dispose();
        HarmonyInstance.UnpatchSelf();
    }
}
