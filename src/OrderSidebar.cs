using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoneMenuOrganizer;

/// <summary>
/// The controls at the right of the BoneMenu panel: one button per mode, Settings and the status,
/// plus the Custom mode tools. Every button carries a trigger BoxCollider as its VR hit target.
/// </summary>
internal sealed class OrderSidebar : IDisposable
{
    private const float Width = 150f, Height = 44f, Gap = 8f, ArrowSize = 40f, RowHeight = 56f;
    private static readonly Color Idle = new(0.09f, 0.11f, 0.13f, 0.94f);
    private static readonly Color Current = new(0.22f, 0.62f, 0.78f, 0.98f);
    private static readonly Color Text = new(0.95f, 0.96f, 0.96f);
    private readonly Action<string, int> _move;
    private readonly Action<string> _addMod;
    private readonly (string Label, Action Click, LayoutMode? Mode)[] _layout;
    private readonly BoxSprites _sprites = new();
    private readonly List<Control> _buttons = new();
    private readonly List<(Control Up, Control Down)> _arrows = new();
    private GUIMenu _menu;
    private RectTransform _root;
    private ScrollRect _scroll;
    private TextMeshProUGUI _reference;
    private Control _ai, _status, _editCategories, _addModButton;
    private string _addCategoryId;
    private float? _pendingScroll;

    internal OrderSidebar(Action abc, Action ai, Action creator, Action regular, Action details, Action custom,
        Action<string, int> move, Action editCategories, Action<string> addMod, Action settings)
    {
        _move = move;
        _addMod = addMod;
        _layout =
        [
            ("ABC", abc, LayoutMode.Alphabetical), ("AI", ai, LayoutMode.Ai), ("Creator", creator, LayoutMode.Creator),
            ("Regular", regular, LayoutMode.Original), ("Custom", custom, LayoutMode.Custom), ("Settings", settings, null),
            ("Edit categories", editCategories, null), ("Add mod", () => { if (_addCategoryId is not null) _addMod(_addCategoryId); }, null),
            ("", details, null),
        ];
    }

    /// <summary>The menu page's vertical scroll, 1 at the top and 0 at the bottom.</summary>
    internal float ScrollPosition
    {
        get => _scroll?.verticalNormalizedPosition ?? _pendingScroll ?? 1;
        set
        {
            // Kept until the next Update as well, since a rebuild that opens a page resets the scroll.
            _pendingScroll = Math.Clamp(value, 0, 1);
            if (_scroll is not null) _scroll.verticalNormalizedPosition = _pendingScroll.Value;
        }
    }

    internal void Update(bool visible, LayoutMode mode, bool researching, string status, OrganizedMenu view, bool roundedBoxes)
    {
        GUIMenu menu = GUIMenu.Instance;
        if (menu is null) return;
        if (menu != _menu || _root is null) Build(menu);
        if (_root is null) return;
        bool shown = visible && menu.gameObject.activeInHierarchy;
        if (_root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
        if (!shown) return;
        if (_pendingScroll is { } scroll && _scroll is not null) _scroll.verticalNormalizedPosition = scroll;
        _pendingScroll = null;

        _ai.Label.text = researching ? "STOP" : "AI";
        _status.Label.text = status ?? "";
        foreach (Control button in _buttons)
            Paint(button, button.Mode == mode, roundedBoxes);

        Page current = Menu.CurrentPage;
        bool custom = mode == LayoutMode.Custom && view is not null && current is not null;
        _editCategories.Rect.gameObject.SetActive(custom);
        Page list = current is null ? null : OrganizedMenu.LogicalPage(current);
        _addCategoryId = custom ? view.CustomLists.FirstOrDefault(p => p.Key.Length > 0 && p.Value == list).Key : null;
        _addModButton.Rect.gameObject.SetActive(_addCategoryId is not null);
        Element[] rows = custom ? current.Elements.Where(view.CustomRows.ContainsKey).ToArray() : Array.Empty<Element>();
        while (_arrows.Count < rows.Length) _arrows.Add((Arrow(-1), Arrow(1)));
        for (int i = 0; i < _arrows.Count; i++)
        {
            (Control up, Control down) = _arrows[i];
            bool used = i < rows.Length;
            up.Rect.gameObject.SetActive(used);
            down.Rect.gameObject.SetActive(used);
            if (!used) continue;
            // Beside its row: the same line of the page as the row's index.
            int row = current.Elements.IndexOf(rows[i]);
            string name = OrganizerLogic.PlainName(rows[i].ElementName);
            up.Key = down.Key = view.CustomRows[rows[i]];
            up.Rect.gameObject.name = "Up: " + name;
            down.Rect.gameObject.name = "Down: " + name;
            up.Rect.anchoredPosition = new Vector2(-2 * ArrowSize - 2 * Gap, -(70 + row * RowHeight));
            down.Rect.anchoredPosition = new Vector2(-ArrowSize - Gap, -(70 + row * RowHeight));
            Paint(up, false, roundedBoxes);
            Paint(down, false, roundedBoxes);
        }
    }

    private void Build(GUIMenu menu)
    {
        Clear();
        Transform page = menu.transform.Find("Page");
        _scroll = menu.transform.Find("Page/Content/Viewport")?.GetComponent<ScrollRect>();
        _reference = menu.transform.Find("Page/Content/Header/PageName")?.GetComponent<TextMeshProUGUI>();
        // A failed lookup leaves _root null, so the next Update tries again.
        if (page is null || _reference?.font is null) return;
        _menu = menu;
        _root = Rect(page, "BonelibOrganization.Sidebar", Width, _layout.Length * (Height + Gap));
        _root.anchorMin = _root.anchorMax = new Vector2(1, 1);
        _root.anchoredPosition = new Vector2(12, 0);
        for (int i = 0; i < _layout.Length; i++)
        {
            var (label, click, mode) = _layout[i];
            Control button = Button(_root, "Sidebar." + (label.Length > 0 ? label : "Status"), label, Width, Height, click);
            button.Mode = mode;
            button.Rect.anchoredPosition = new Vector2(0, -i * (Height + Gap));
            _buttons.Add(button);
        }
        _ai = _buttons[1];
        _editCategories = _buttons[6];
        _addModButton = _buttons[7];
        _status = _buttons[8];
        _status.Label.fontSize = _status.Label.fontSizeMax = 13;
        _status.Label.fontSizeMin = 10;
        _status.Label.enableWordWrapping = true;
    }

    private Control Arrow(int direction)
    {
        Control arrow = null;
        arrow = Button(_root, "Arrow", direction < 0 ? "▲" : "▼", ArrowSize, ArrowSize, () => { if (arrow.Key is not null) _move(arrow.Key, direction); });
        return arrow;
    }

    private Control Button(Transform parent, string name, string text, float width, float height, Action click)
    {
        RectTransform rect = Rect(parent, name, width, height);
        rect.gameObject.layer = LayerMask.NameToLayer("UI");
        Image fill = rect.gameObject.AddComponent<Image>();
        fill.type = Image.Type.Sliced;
        fill.raycastTarget = true;
        Image frame = Rect(rect, "Frame", width, height).gameObject.AddComponent<Image>();
        frame.type = Image.Type.Sliced;
        frame.fillCenter = false;
        frame.raycastTarget = false;
        frame.color = new Color(0.76f, 0.79f, 0.78f, 0.68f);
        TextMeshProUGUI label = AiTileGrid.Label(rect, _reference, text, 5, 0, width - 10, height, 17, Text);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = fill;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(click);
        // The pivot is top-left with y growing downward, so the box's center is (w/2, -h/2).
        BoxCollider collider = rect.gameObject.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(width / 2, -height / 2, 0);
        collider.size = new Vector3(width, height, 2);
        return new Control { Rect = rect, Fill = fill, Frame = frame, Label = label };
    }

    private void Paint(Control control, bool selected, bool rounded)
    {
        control.Fill.color = selected ? Current : Idle;
        control.Fill.sprite = rounded ? _sprites.Fill : null;
        control.Frame.sprite = _sprites.Frame(rounded);
    }

    private static RectTransform Rect(Transform parent, string name, float width, float height) => AiTileGrid.Rect(parent, name, 0, 0, width, height);

    private void Clear()
    {
        if (_root is not null) UnityEngine.Object.Destroy(_root.gameObject);
        _root = null;
        _menu = null;
        _buttons.Clear();
        _arrows.Clear();
    }

    public void Dispose()
    {
        Clear();
        _sprites.Dispose();
    }

    private sealed class Control
    {
        internal RectTransform Rect;
        internal Image Fill;
        internal Image Frame;
        internal TextMeshProUGUI Label;
        internal LayoutMode? Mode;
        internal string Key;
    }
}
