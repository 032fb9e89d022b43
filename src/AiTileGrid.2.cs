using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppTMPro;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Rect = UnityEngine.Rect;

namespace BoneMenuOrganizer;

// Override rendering for the standard BoneLib GUIMenu. The organizer still builds the same real pages/elements;
// this only draws their action elements as tiles inside the existing page viewport.
internal sealed class AiTileGrid : System.IDisposable
{
    private sealed record Tile(AiTileRow Row, RectTransform Rect, RawImage Picture, TextMeshProUGUI Placeholder, BoxCollider Collider, System.Action Click);

    private GUIMenu _menu;
    private OrganizedMenu _view;
    private Page _page;
    private RectTransform _grid, _viewport, _nativeContent;
    private ScrollRect _scroll;
    private readonly List<Tile> _tiles = new();
    private float _width, _height;
    private int _sizePercent;

    internal AiTileGrid() => Menu.OnPageOpened += OnPageOpened;
    /// <summary>
    /// Opening any other page drops the grid at once instead of waiting for the next Update.
    /// </summary>
    private void OnPageOpened(Page page) { if (_page != null && page != _page) Clear(); }

    internal void Update(bool enabled, OrganizedMenu view, int sizePercent, System.Func<MenuItemInfo, Texture2D> imageProvider)
    {
        var menu = GUIMenu.Instance; var page = Menu.CurrentPage;
        // The grid is drawn only when every element on the page has a tile row. One unmapped
        // element falls back to the native rendering.
        if (!enabled || menu == null || page == null || view == null || !view.Contains(page) || page.Elements.Count == 0 || page.Elements.Any(e => !view.AiTiles.ContainsKey(e))) { Clear(); return; }
        var viewport = menu.transform.Find("Page/Content/Viewport")?.GetComponent<RectTransform>();
        if (viewport == null || viewport.rect.width < 100f) { Clear(); return; }
        sizePercent = System.Math.Clamp(sizePercent, 70, 100);
        // Rebuild when the menu, page or view changes, the size setting changes, or the viewport
        // resizes by more than 1 unit. The tolerance keeps float jitter from rebuilding every
        // frame.
        if (_grid == null || _menu != menu || _page != page || _view != view || System.Math.Abs(_width - viewport.rect.width) > 1f || System.Math.Abs(_height - viewport.rect.height) > 1f || _sizePercent != sizePercent)
        { Clear(); Build(menu, view, page, viewport, sizePercent); }
        if (_grid == null) return;
        bool modal = Active(menu, "Dialog") || Active(menu, "Keyboard");
        if (_scroll != null && _scroll.content != _grid) _scroll.content = _grid;
        // Toggle only on a change, to avoid calling SetActive every frame.
        if (_grid.gameObject.activeSelf == modal) _grid.gameObject.SetActive(!modal);
        if (modal) return;
        // Keeps the native element view hidden for as long as the grid is shown.
        if (menu.ActiveView.gameObject.activeSelf) menu.ActiveView.gameObject.SetActive(false);
        UpdateFooter(menu, page);
        RefreshImages(imageProvider); RefreshHitTargets();
    }

    private void Build(GUIMenu menu, OrganizedMenu view, Page page, RectTransform viewport, int sizePercent)
    {
        var scroll = viewport.GetComponent<ScrollRect>(); var reference = menu.transform.Find("Page/Content/Header/PageName")?.GetComponent<TextMeshProUGUI>();
        if (scroll == null || reference == null || reference.font == null) return;
        _menu = menu; _view = view; _page = page; _viewport = viewport; _scroll = scroll; _nativeContent = scroll.content;
        _width = viewport.rect.width; _height = viewport.rect.height; _sizePercent = sizePercent;
        var availableWidth = System.Math.Max(1f, _width - 17f - 43f);
        // Tile side is the smallest of three limits: 210, two columns with a 14 gap, and three
        // rows inside 28-unit top and bottom margins. The size percent then scales it. For a
        // 600x500 viewport at 100%, availableWidth is 540, the column limit is 263, the row limit
        // is 148, so side is 148.
        var side = System.Math.Min(210f, System.Math.Min((availableWidth - 14f) / 2f, (_height - 28f - 28f) / 3f)) * sizePercent / 100f;
        // Below 80 units the tile text no longer fits, so the native page is kept instead.
        if (side < 80f) { Clear(); return; }
        // rows is count/2 rounded up, so 5 elements give 3 rows. contentH adds a 14 gap between
        // rows but none after the last.
        var count = page.Elements.Count; var rows = (count + 1) / 2; var contentH = rows * side + System.Math.Max(0, rows - 1) * 14f; var gridH = _height;
        _grid = Rect(viewport, "BonelibOrganization.AiTiles", 0f, 0f, _width, gridH);
        _grid.pivot = _grid.anchorMin = _grid.anchorMax = new Vector2(.5f, 1f); _grid.anchoredPosition = Vector2.zero; _grid.SetAsLastSibling();
        // The row pair is centered within the width left after the 17 and 43 insets. The block is
        // centered vertically, so top goes negative when the content is taller than the viewport.
        var rowW = 2f * side + 14f; var left = 17f + (availableWidth - rowW) * .5f; var top = (_height - contentH) * .5f;
        for (int i = 0; i < count; i++)
        {
            var row = view.AiTiles[page.Elements[i]]; int r = i / 2;
            // An odd last tile is centered across the full width instead of sitting in the left
            // column.
            float x = count % 2 == 1 && i == count - 1 ? (_width - side) * .5f : left + (i % 2) * (side + 14f), y = top + r * (side + 14f);
            _tiles.Add(BuildTile(_grid, reference, row, x, y, side));
        }
        scroll.content = _grid; Canvas.ForceUpdateCanvases(); scroll.verticalNormalizedPosition = 1f;
        menu.ActiveView.gameObject.SetActive(false);
    }

    private static void UpdateFooter(GUIMenu menu, Page page)
    {
        var logical = OrganizedMenu.LogicalPage(page); if (logical.IndexPages.Count == 0) return;
        var text = menu.transform.Find("Page/Content/Footer/PageIndexText")?.GetComponent<TextMeshProUGUI>();
        // With CurrentIndexPage 0 and 3 index pages, this shows "Page 2/4".
        if (text != null) text.text = $"Page {logical.CurrentIndexPage + 2}/{logical.IndexPages.Count + 1}";
    }
    private static Tile BuildTile(RectTransform parent, TextMeshProUGUI reference, AiTileRow row, float x, float y, float side)
    {
        var root = Rect(parent, "Tile." + row.Title, x, y, side, side); root.gameObject.layer = UnityEngine.LayerMask.NameToLayer("UI");
        var accent = row.Accent; Paint(root, new Color(.05f + accent.r * .12f, .05f + accent.g * .12f, .05f + accent.b * .12f, .97f));
        // The picture starts hidden; RefreshImages shows it once a texture exists.
        var pictureHolder = Rect(root, "Picture", 5f, 5f, side - 10f, side - 10f); var pic = pictureHolder.gameObject.AddComponent<RawImage>(); pic.raycastTarget = false; pic.color = Color.white; pictureHolder.gameObject.SetActive(false);
        var placeholderSize = side * .3f; var placeholder = Label(root, reference, Initials(row.Title), 8f, side * .2f, side - 16f, side * .43f, placeholderSize, WithAlpha(accent, .96f));
        var quietStripe = Rect(root, "QuietStripe", 12f, side * .16f, side * .32f, 3f); Paint(quietStripe, WithAlpha(accent, .47f));
        var secondaryQuietStripe = Rect(root, "QuietStripe", 12f, side * .70f, side * .56f, 2f); Paint(secondaryQuietStripe, WithAlpha(accent, .30f));
        var captionShade = Rect(root, "CaptionShade", 5f, side - 59f, side - 10f, 54f); Paint(captionShade, new Color(.035f, .038f, .042f, .91f));
        var captionSize = side < 160f ? 14 : 17; var caption = Label(root, reference, row.Title, 11f, side - 53f, side - 22f, 43f, captionSize, new Color(.98f, .98f, .96f)); caption.enableWordWrapping = true; caption.fontSizeMin = 12f;
        var topShade = Rect(root, "HeaderShade", 5f, 5f, side - 10f, 28f); Paint(topShade, new Color(.035f, .038f, .042f, .74f));
        Label(root, reference, row.IsCategory ? "CATEGORY" : "MOD", 12f, 10f, side - 90f, 18f, 10f, new Color(.88f, .89f, .87f, .9f));
        if (row.Count > 0) { var badgeText = row.IsCategory ? row.Count + " MOD" + (row.Count == 1 ? "" : "S") : row.Count + " PAGES"; var badgeShade = Rect(root, "CountShade", side - 69f, 8f, 61f, 22f); Paint(badgeShade, new Color(.03f, .04f, .05f, .77f)); Label(root, reference, badgeText, side - 68f, 9f, 59f, 20f, 10f, new Color(.96f, .96f, .94f)); }
        var topAccent = Rect(root, "TopAccent", 0f, 0f, side, 2f); Paint(topAccent, WithAlpha(accent, .94f));
        var leftAccent = Rect(root, "LeftAccent", 0f, 0f, 2f, side); Paint(leftAccent, WithAlpha(accent, .78f));
        var rightEdge = Rect(root, "RightEdge", side - 2f, 0f, 2f, side); Paint(rightEdge, new Color(.76f, .79f, .78f, .68f));
        var bottomEdge = Rect(root, "BottomEdge", 0f, side - 2f, side, 2f); Paint(bottomEdge, new Color(.76f, .79f, .78f, .68f));
        var hit = Rect(root, "HitTarget", 0f, 0f, side, side); hit.gameObject.layer = UnityEngine.LayerMask.NameToLayer("UI");
        // A nearly transparent image that still takes raycasts, so the Button has a graphic to hit
        // and tint.
        var hitImage = Paint(hit, new Color(1f, 1f, 1f, .015f), true);
        var click = hit.gameObject.AddComponent<Button>(); click.targetGraphic = hitImage; click.navigation = new Navigation { mode = Navigation.Mode.None };
        var colors = click.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(.95f, .94f, .88f, 1f); colors.pressedColor = new Color(.74f, .73f, .68f, 1f); colors.selectedColor = Color.white; colors.fadeDuration = .08f; click.colors = colors;
        // A fresh event replaces any listeners the Button already carries, so a click runs only
        // this tile's action.
        click.onClick = new Button.ButtonClickedEvent();
        System.Action action = () => row.Element.OnElementSelected(); click.onClick.AddListener(action);
        // The tile pivot is top-left with y pointing down, so the box center sits at (side/2,
        // -side/2) in local space.
        var collider = hit.gameObject.AddComponent<BoxCollider>(); collider.isTrigger = true; collider.center = new Vector3(side / 2f, -side / 2f, 0f); collider.size = new Vector3(side, side, 2f);
        hit.SetAsLastSibling();
        return new Tile(row, root, pic, placeholder, collider, action);
    }

    private void RefreshImages(System.Func<MenuItemInfo, Texture2D> imageProvider)
    {
        foreach (var tile in _tiles)
        {
            // Order of image sources: the target's logo, then the function element's logo, then
            // the provider, which is asked only when the row has Info.
            var texture = tile.Row.Source?.Target?.Logo ?? (tile.Row.Source?.Element as FunctionElement)?.Logo;
            if (texture == null && tile.Row.Info is { } info) texture = imageProvider(info);
            // Update only on a change, so the visibility and uvRect work is not redone each frame.
            if (tile.Picture.texture != texture || tile.Picture.gameObject.activeSelf != (texture != null))
            {
                tile.Picture.texture = texture;
                tile.Picture.gameObject.SetActive(texture != null);
                tile.Placeholder.gameObject.SetActive(texture == null);
                if (texture != null)
                {
                    // Crop the longer axis to a centered square. For example, a 200x100 icon has
                    // aspect 2, giving uvRect x .25 and width .5. Max(1, height) guards against a
                    // zero height.
                    float aspect = (float)texture.width / System.Math.Max(1, texture.height);
                    // Preserve aspect and fill the square cleanly rather than stretching the icon.
                    tile.Picture.uvRect = aspect > 1f ? new Rect((1f - 1f / aspect) * .5f, 0f, 1f / aspect, 1f)
                        : new Rect(0f, (1f - aspect) * .5f, 1f, aspect);
                }
            }
        }
    }

    private void RefreshHitTargets()
    {
        if (_viewport == null) return;
        foreach (var tile in _tiles)
        {
            var r = tile.Rect.rect;
            var a = _viewport.InverseTransformPoint(tile.Rect.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
            var b = _viewport.InverseTransformPoint(tile.Rect.TransformPoint(new Vector3(r.xMax, r.yMax, 0f)));
            float x0 = System.Math.Max(_viewport.rect.xMin, System.Math.Min(a.x, b.x)), x1 = System.Math.Min(_viewport.rect.xMax, System.Math.Max(a.x, b.x));
            float y0 = System.Math.Max(_viewport.rect.yMin, System.Math.Min(a.y, b.y)), y1 = System.Math.Min(_viewport.rect.yMax, System.Math.Max(a.y, b.y));
            // Clip the hit target to the tile's visible portion; a tile scrolled out of the viewport
            // should not expose invisible actions beneath or around it.
            if (x1 - x0 <= 2f || y1 - y0 <= 2f) { tile.Collider.enabled = false; continue; }
            // Map the clipped viewport corners back into tile space so the collider covers only
            // the visible part of the tile.
            var l = tile.Rect.InverseTransformPoint(_viewport.TransformPoint(new Vector3(x0, y0, 0f)));
            var upper = tile.Rect.InverseTransformPoint(_viewport.TransformPoint(new Vector3(x1, y1, 0f)));
            tile.Collider.center = new Vector3((l.x + upper.x) * .5f, (l.y + upper.y) * .5f, 0f);
            tile.Collider.size = new Vector3(System.Math.Abs(upper.x - l.x), System.Math.Abs(upper.y - l.y), 2f); tile.Collider.enabled = true;
        }
    }

    private static bool Active(GUIMenu menu, string child) => menu.transform.Find(child)?.gameObject.activeSelf ?? false;
    /// <summary>
    /// "Quick-Save Menu" gives "QS". Words that do not start with a letter or digit are skipped.
    /// With no usable word the result is "?".
    /// </summary>
    private static string Initials(string name)
    { var parts = name.Split(new[] { ' ', '-', '_', '&', '/', ':' }, System.StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0])).Take(2).ToArray(); return parts.Length == 0 ? "?" : new string(parts.Select(w => char.ToUpperInvariant(w[0])).ToArray()); }
    private static Color WithAlpha(Color color, float alpha) => new(color.r, color.g, color.b, alpha);
    /// <summary>
    /// Children are anchored top-left, with y measured downward from the parent's top edge.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
    { var obj = new GameObject(name, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()) { layer = parent.gameObject.layer }; var r = obj.GetComponent<RectTransform>(); r.SetParent(parent, false); r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h); return r; }
    private static Image Paint(RectTransform rect, Color color, bool raycast = false) { var image = rect.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = raycast; return image; }
    private static TextMeshProUGUI Label(Transform parent, TextMeshProUGUI reference, string value, float x, float y, float w, float h, float size, Color color)
    { var t = Rect(parent, "Label", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>(); t.font = reference.font; t.fontSharedMaterial = reference.fontSharedMaterial; t.fontSize = size; t.enableAutoSizing = true; t.fontSizeMin = size * .72f; t.fontSizeMax = size; t.alignment = TextAlignmentOptions.Center; t.color = color; t.richText = false; t.raycastTarget = false; t.enableWordWrapping = false; t.text = value; return t; }

    private void Clear()
    {
        // Give the scroll view back its own content before the grid is destroyed, so it never
        // holds a dead reference.
        if (_scroll != null && _nativeContent != null && _scroll.content == _grid) _scroll.content = _nativeContent;
        // The native view is reshown only when no dialog or keyboard is open; otherwise it would
        // appear over them.
        if (_menu != null && _menu.ActiveView != null && !Active(_menu, "Dialog") && !Active(_menu, "Keyboard")) _menu.ActiveView.gameObject.SetActive(true);
        // Deactivate first so the grid vanishes this frame, since Destroy only takes effect at the
        // end of the frame.
        if (_grid != null) { _grid.gameObject.SetActive(false); UnityEngine.Object.Destroy(_grid.gameObject); }
        _tiles.Clear(); _menu = null; _view = null; _page = null; _grid = _viewport = _nativeContent = null; _scroll = null; _width = _height = 0f; _sizePercent = 0;
    }
    /// <summary>
    /// Unsubscribe first, so a page opening during teardown cannot call back into a cleared grid.
    /// </summary>
    public void Dispose() { Menu.OnPageOpened -= OnPageOpened; Clear(); }
}
