/*
 * Lays a grid of square tiles over a BoneLib GUIMenu page in place of the menu's native element
 * list, but only while the current page belongs to an organized view that has tile data for every
 * element. Update re-reads the menu and page on every call. It finds the menu's viewport, scroll
 * rect, header label, footer, dialog and keyboard once per menu instance, and calls Build only
 * when the page, view, viewport size or display options change. On other calls it points the
 * scroll content at the grid, hides the native view, refreshes pictures and refits colliders.
 * Tiles are pooled and rebound, and Suspend hands the scroll content and native view back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoneMenuOrganizer;

internal sealed class AiTileGrid : IDisposable
{
    private GUIMenu? _menu;
    private OrganizedMenu? _view;
    private Page? _page;
    private RectTransform? _grid;
    private RectTransform? _viewport;
    /// <summary>
    /// The scroll rect's own content from before the grid took its place, kept so Suspend can
    /// restore it.
    /// </summary>
    private RectTransform? _nativeContent;
    private ScrollRect? _scroll;
    private TextMeshProUGUI? _reference;
    private TextMeshProUGUI? _footer;
    private Transform? _dialog;
    private Transform? _keyboard;
    /// <summary>
    /// The menu's ActiveView object while the grid hides it; Suspend re-shows it.
    /// </summary>
    private GameObject? _hiddenNativeView;
    /// <summary>
    /// Grid position at the last collider refit; when scrolling moves the grid, Update refits the
    /// colliders.
    /// </summary>
    private Vector2 _lastGridPosition;
    private bool _hitTargetsDirty;
    /// <summary>
    /// Together with the fields below, these are the layout inputs of the last Build, compared in
    /// Update to decide whether to rebuild; Clear zeroes them so the next call rebuilds.
    /// </summary>
    private float _width;
    private float _height;
    private int _sizePercent;
    private int _cardsPerPage;
    private bool _roundedBoxes;
    private bool _showCounts;
    private bool _showCreators;
    /// <summary>
    /// Pool of built tiles in layout order; it grows as pages need more, and tiles past the current
    /// element count are only deactivated.
    /// </summary>
    private readonly List<Tile> _tiles = new();
    private readonly BoxSprites _artwork = new();

    /// <summary>
    /// Subscribes for the object's lifetime; Dispose removes the handler.
    /// </summary>
    internal AiTileGrid() => Menu.OnPageOpened += OnPageOpened;

    private void OnPageOpened(Page page)
    {
        // Opening any other page releases the grid at once, without waiting for the next Update.
        if (_page is not null && page != _page) Suspend();
    }

    internal void Update(
        bool enabled,
        OrganizedMenu? view,
        int sizePercent,
        int cardsPerPage,
        bool roundedBoxes,
        bool showCounts,
        bool showCreators,
        Func<MenuItemInfo, Texture2D?> imageProvider)
    {
        GUIMenu? available = GUIMenu.Instance;
        Page? page = Menu.CurrentPage;
        // Any failed precondition hands the page back to the native list.
        if (!enabled || available is null || !available.gameObject.activeInHierarchy ||
            page is null || view is null || !view.Contains(page))
        {
            Suspend();
            return;
        }

        // Runs on the first call, when the menu instance changes, or when an earlier lookup
        // failed; Clear destroys the old grid first, so its tiles go with it.
        if (_menu != available || _viewport is null || _grid is null)
        {
            Clear();
            _menu = available;
            _viewport = available.transform.Find("Page/Content/Viewport")?.GetComponent<RectTransform>();
            _scroll = _viewport?.GetComponent<ScrollRect>();
            _reference = available.transform.Find("Page/Content/Header/PageName")?.GetComponent<TextMeshProUGUI>();
            _footer = available.transform.Find("Page/Content/Footer/PageIndexText")?.GetComponent<TextMeshProUGUI>();
            _dialog = available.transform.Find("Dialog");
            _keyboard = available.transform.Find("Keyboard");
            // If any piece is missing, _grid stays null and the next call retries the lookup.
            if (_viewport is null || _scroll is null || _reference?.font is null) return;
            // The grid sits inside the viewport, anchored at top centre, placed last so it draws
            // over native content, and stays hidden until the checks below pass.
            _grid = Rect(_viewport, "BonelibOrganization.AiTiles", 0, 0, 0, 0);
            _grid.anchorMin = _grid.anchorMax = _grid.pivot = new Vector2(0.5f, 1);
            _grid.SetAsLastSibling();
            _grid.gameObject.SetActive(false);
        }

        RectTransform viewport = _viewport!;
        // A viewport under 100 units wide is treated as not yet laid out.
        if (viewport.rect.width < 100) { Suspend(); return; }
        sizePercent = Math.Clamp(sizePercent, 70, 100);
        cardsPerPage = OrganizerLogic.CardPageSize(cardsPerPage);
        // Size changes of 1 unit or less do not count, so small float differences between frames
        // do not cause rebuilds.
        if (_page != page || _view != view ||
            Math.Abs(_width - viewport.rect.width) > 1 || Math.Abs(_height - viewport.rect.height) > 1 ||
            _sizePercent != sizePercent || _cardsPerPage != cardsPerPage ||
            _roundedBoxes != roundedBoxes || _showCounts != showCounts || _showCreators != showCreators)
        {
            // A single element without tile data keeps the whole page on the native list.
            if (page.Elements.Count == 0 || page.Elements.Any(e => !view.AiTiles.ContainsKey(e)))
            {
                Suspend();
                return;
            }

            Build(available, view, page, viewport, sizePercent, cardsPerPage, roundedBoxes, showCounts, showCreators);
        }

        // Build can suspend itself when tiles would be too small, leaving _page null, so nothing
        // further applies.
        if (_grid is null || _page != page || _view != view) return;
        // While a native dialog or keyboard is open, the grid is hidden and the native view is not
        // touched.
        bool nativeDialogOpen = _dialog?.gameObject.activeSelf == true || _keyboard?.gameObject.activeSelf == true;
        // If something else has reset the scroll content, the current content is saved again and
        // replaced.
        if (_scroll is not null && _scroll.content != _grid)
        {
            _nativeContent = _scroll.content;
            _scroll.content = _grid;
        }
        if (_grid.gameObject.activeSelf == nativeDialogOpen)
            _grid.gameObject.SetActive(!nativeDialogOpen);
        if (nativeDialogOpen) return;
        // The native view is hidden each time it reappears, and only the latest one is remembered
        // for Suspend.
        if (available.ActiveView.gameObject.activeSelf)
        {
            _hiddenNativeView = available.ActiveView.gameObject;
            _hiddenNativeView.SetActive(false);
        }
        RefreshImages(imageProvider);
        if (_hitTargetsDirty || _lastGridPosition != _grid.anchoredPosition)
        {
            RefreshHitTargets();
            _lastGridPosition = _grid.anchoredPosition;
            _hitTargetsDirty = false;
        }
    }

    private void Build(
        GUIMenu menu,
        OrganizedMenu view,
        Page page,
        RectTransform viewport,
        int sizePercent,
        int cardsPerPage,
        bool roundedBoxes,
        bool showCounts,
        bool showCreators)
    {
        ScrollRect? scroll = _scroll;
        TextMeshProUGUI? reference = _reference;
        if (scroll is null || reference is null || _grid is null) return;
        _menu = menu; _view = view; _page = page;
        _viewport = viewport;
        if (scroll.content != _grid) _nativeContent = scroll.content;
        _width = viewport.rect.width; _height = viewport.rect.height;
        _sizePercent = sizePercent; _cardsPerPage = cardsPerPage;
        _roundedBoxes = roundedBoxes; _showCounts = showCounts; _showCreators = showCreators;
        // Layouts always have three rows per screen; for example, 12 cards per page gives 4
        // columns.
        int columns = cardsPerPage / 3;
        float sideMargin = 17f;
        // The width minus 17 on the left and 43 on the right; for example, a width of 600 leaves
        // 540.
        float maximumCardSpace = Math.Max(1f, _width - sideMargin - 43f);
        // Side is the smallest of 210, the width per column after 14-unit gaps, and a third of the
        // height after 28-unit top and bottom margins, then scaled. For example, 540 space, 4
        // columns and height 500 give min(124.5, 148) = 124.5, and 124.5 at 80% gives 99.6.
        float side = Math.Min(
            210f,
            Math.Min(
                (maximumCardSpace - (columns - 1) * 14f) / columns,
                (_height - 28f - 28f) / 3f)) * sizePercent / 100f;
        // Tiles under 80 units are treated as unusable, and the native list stays.
        if (side < 80f) { Suspend(); return; }

        int elements = page.Elements.Count;
        // Ceiling division: 10 elements in 4 columns gives 3 rows.
        int rows = (elements + columns - 1) / columns;
        float contentHeight = rows * side + Math.Max(0, rows - 1) * 14f;
        _grid.sizeDelta = new Vector2(_width, _height);
        _grid.anchoredPosition = Vector2.zero;
        // Centres the block vertically; for example, height 500 and 3 rows of 124.5 with two gaps
        // (401.5) gives a top of 49.25.
        float top = (_height - contentHeight) * 0.5f;
        for (int i = 0; i < elements; i++)
        {
            AiTileRow row = view.AiTiles[page.Elements[i]];
            int rowIndex = i / columns;
            // A short last row is centred on its own; for example, 10 elements in 4 columns leave
            // 2 items in row 2.
            int itemsInRow = Math.Min(columns, elements - rowIndex * columns);
            float rowWidth = itemsInRow * side + (itemsInRow - 1) * 14f;
            // The left margin, plus the offset that centres this row's width in the card space,
            // plus the column step.
            float x = sideMargin + (maximumCardSpace - rowWidth) * 0.5f + i % columns * (side + 14f);
            float y = top + rowIndex * (side + 14f);
            // New tiles are always built at 210 units and then scaled by side/210, so BuildTile's
            // inner layout stays in fixed units; for example, side 105 gives scale 0.5.
            if (i >= _tiles.Count) _tiles.Add(BuildTile(_grid, reference, row, 0, 0, 210f));
            Tile tile = _tiles[i];
            Bind(tile, row);
            // y is negated because Rect anchors children at the top-left, with y growing downward.
            tile.Rect.anchoredPosition = new Vector2(x, -y);
            tile.Rect.localScale = Vector3.one * (side / 210f);
            tile.Rect.gameObject.SetActive(true);
        }
        for (int i = elements; i < _tiles.Count; i++)
            _tiles[i].Rect.gameObject.SetActive(false);
        scroll.content = _grid;
        // Each rebuild scrolls back to the top.
        scroll.verticalNormalizedPosition = 1;
        // Colliders depend on the new positions, so the next Update refits them.
        _hitTargetsDirty = true;
        UpdateFooter(page);
    }

    private void UpdateFooter(Page page)
    {
        // Writes nothing when the logical page has no index pages. Otherwise the page number is
        // the index plus 2 and the total is the count plus 1; for example, index 0 of 3 index
        // pages shows "Page 2/4". The text is assigned only when it differs.
        Page logicalPage = OrganizedMenu.LogicalPage(page);
        if (logicalPage.IndexPages.Count == 0) return;
        string value = $"Page {logicalPage.CurrentIndexPage + 2}/{logicalPage.IndexPages.Count + 1}";
        if (_footer is not null && _footer.text != value) _footer.text = value;
    }

    /// <summary>
    /// Reapplies everything that depends on the row, so a pooled tile can show a different row on
    /// another page.
    /// </summary>
    private void Bind(Tile tile, AiTileRow row)
    {
        tile.Row = row;
        tile.Title.text = row.Title;
        tile.Kind.text = row.IsCategory ? "CATEGORY" : "MOD";
        tile.Placeholder.text = Initials(row.Title);
        tile.Placeholder.color = WithAlpha(row.Accent, 0.96f);
        // A dark tint of 5% plus 12% of the accent; for example, an accent red of 1 gives 0.17.
        tile.Fill.color = new Color(0.05f + row.Accent.r * 0.12f, 0.05f + row.Accent.g * 0.12f, 0.05f + row.Accent.b * 0.12f, 0.97f);
        // Rounded boxes use the artwork sprite and mask clipping, while square boxes use a plain
        // rectangle with the mask off.
        tile.Fill.sprite = _roundedBoxes ? _artwork.Fill : null;
        tile.Fill.type = Image.Type.Sliced;
        tile.Clip.enabled = _roundedBoxes;
        tile.Frame.sprite = _artwork.Frame(_roundedBoxes);
        foreach (Image accent in tile.Accents) accent.color = WithAlpha(row.Accent, accent.color.a);
        tile.CountShade.gameObject.SetActive(_showCounts && row.Count > 0);
        tile.Count.gameObject.SetActive(_showCounts && row.Count > 0);
        // Categories read "N MOD" or "N MODS" and mods read "N PAGES"; for example, a count of 1
        // on a category gives "1 MOD". A count of 0 hides the label.
        tile.Count.text = row.Count > 0
            ? (row.IsCategory
                ? $"{row.Count} MOD{(row.Count == 1 ? "" : "S")}"
                : $"{row.Count} PAGES")
            : "";
        string? creator = row.IsCategory ? null : row.Info?.Author;
        // The creator line is skipped for categories, for blank authors, and for the literal
        // "Unknown creator".
        bool creatorVisible = _showCreators && !string.IsNullOrWhiteSpace(creator) &&
            creator != "Unknown creator";
        tile.Creator.gameObject.SetActive(creatorVisible);
        tile.Creator.text = creatorVisible ? creator! : "";
        // The title shrinks from 43 to 27 units tall to leave room for the creator line.
        tile.Title.rectTransform.sizeDelta = new Vector2(188f, creatorVisible ? 27f : 43f);
    }

    /// <summary>
    /// Children are added in drawing order, so later ones cover earlier ones: fill, picture,
    /// initials, stripes, caption and title, creator, header and kind, count, accents, frame, and
    /// the hit target last. The coordinates passed to Rect are measured from the tile's top-left,
    /// going down.
    /// </summary>
    private Tile BuildTile(RectTransform parent, TextMeshProUGUI reference, AiTileRow row, float x, float y, float side)
    {
        RectTransform item = Rect(parent, "Tile." + row.Title, x, y, side, side);
        item.gameObject.layer = LayerMask.NameToLayer("UI");
        Color accent = row.Accent;
        Image fill = Paint(item, new Color(0.05f + accent.r * 0.12f, 0.05f + accent.g * 0.12f, 0.05f + accent.b * 0.12f, 0.97f));
        // With its graphic shown, the mask clips every child to the fill's shape; Bind enables it
        // only for rounded boxes.
        Mask clip = item.gameObject.AddComponent<Mask>();
        clip.showMaskGraphic = true;
        // Inset by 5 and hidden until RefreshImages finds a texture.
        RawImage picture = Rect(item, "Picture", 5f, 5f, side - 10f, side - 10f).gameObject.AddComponent<RawImage>();
        picture.raycastTarget = false; picture.color = Color.white; picture.gameObject.SetActive(false);
        float initialsSize = side * 0.3f;
        TextMeshProUGUI placeholder = Label(item, reference, Initials(row.Title), 8f, side * 0.2f, side - 16f, side * 0.43f, initialsSize, WithAlpha(accent, 0.96f));
        Image placeholderStripe = Paint(
            Rect(item, "QuietStripe", 12f, side * 0.16f, side * 0.32f, 3f),
            WithAlpha(accent, 0.47f));
        Image placeholderDetail = Paint(
            Rect(item, "QuietStripe", 12f, side * 0.7f, side * 0.56f, 2f),
            WithAlpha(accent, 0.3f));
        Paint(Rect(item, "CaptionShade", 5f, side - 59, side - 10f, 54f), new Color(0.035f, 0.038f, 0.042f, 0.91f));
        TextMeshProUGUI title = Label(
            item,
            reference,
            row.Title,
            11f,
            side - 53f,
            side - 22f,
            43f,
            side < 160f ? 14 : 17,
            new Color(0.98f, 0.98f, 0.96f));
        title.enableWordWrapping = true; title.fontSizeMin = 12f;
        TextMeshProUGUI creator = Label(
            item,
            reference,
            "",
            11f,
            side - 25f,
            side - 22f,
            16f,
            11f,
            new Color(0.8f, 0.83f, 0.85f));
        creator.overflowMode = TextOverflowModes.Ellipsis;
        Paint(Rect(item, "HeaderShade", 5f, 5f, side - 10f, 28f), new Color(0.035f, 0.038f, 0.042f, 0.74f));
        TextMeshProUGUI kind = Label(
            item,
            reference,
            row.IsCategory ? "CATEGORY" : "MOD",
            12,
            10f,
            side - 90f,
            18f,
            10f,
            new Color(0.88f, 0.89f, 0.87f, 0.9f));
        // Stays inactive unless Bind shows a count.
        Image countShade = Paint(Rect(item, "CountShade", side - 75f, 8f, 67f, 22f), new Color(0.03f, 0.04f, 0.05f, 0.86f));
        TextMeshProUGUI count = Label(
            item,
            reference,
            "",
            side - 74f,
            9f,
            65f,
            20f,
            11f,
            new Color(0.96f, 0.96f, 0.94f));
        Image topAccent = Paint(Rect(item, "TopAccent", 0, 0, side, 2), WithAlpha(accent, 0.94f));
        Image leftAccent = Paint(Rect(item, "LeftAccent", 0, 0, 2, side), WithAlpha(accent, 0.78f));
        Image outline = Paint(Rect(item, "Frame", 0, 0, side, side), new Color(0.76f, 0.79f, 0.78f, 0.68f));
        outline.type = Image.Type.Sliced; outline.fillCenter = false;
        // The full-size hit target is placed on top and is the only raycast-receiving graphic in
        // the tile, because Paint and Label turn raycasting off elsewhere.
        RectTransform hit = Rect(item, "HitTarget", 0, 0, side, side);
        hit.gameObject.layer = LayerMask.NameToLayer("UI");
        Image target = Paint(hit, Color.white, true);
        Button button = hit.gameObject.AddComponent<Button>();
        button.targetGraphic = target;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        ColorBlock colors = button.colors;
        // Idle and selected are fully transparent, so the button only shows a faint tint on hover
        // and press.
        colors.normalColor = new Color(1, 1, 1, 0); colors.highlightedColor = new Color(0.95f, 0.94f, 0.88f, 0.12f);
        colors.pressedColor = new Color(0.74f, 0.73f, 0.68f, 0.26f); colors.selectedColor = new Color(1, 1, 1, 0);
        colors.fadeDuration = 0.08f; button.colors = colors;
        button.onClick = new Button.ButtonClickedEvent();
        Tile tile = new()
        {
            Row = row,
            Rect = item,
            Picture = picture,
            Placeholder = placeholder,
            Title = title,
            Kind = kind,
            Count = count,
            CountShade = countShade,
            Fill = fill,
            Creator = creator,
            Clip = clip,
            Frame = outline,
            Accents = new[] { placeholderStripe, placeholderDetail, topAccent, leftAccent }
        };
        // The listener reads tile.Row when clicked, so after a pooled tile is rebound, clicks go
        // to the new row's element.
        button.onClick.AddListener((Action)(() => tile.Row.Element.OnElementSelected()));
        // The trigger box starts by covering the whole tile, with its centre offset by half a side
        // down and right because the pivot is top-left; RefreshHitTargets then trims it to the
        // visible part.
        BoxCollider collider = hit.gameObject.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(side / 2f, -side / 2f, 0);
        collider.size = new Vector3(side, side, 2);
        tile.Collider = collider;
        hit.SetAsLastSibling();
        Bind(tile, row);
        return tile;
    }

    /// <summary>
    /// The picture comes first from the source target's logo, then from a function element's logo,
    /// then from the provider, which is only called when the row has info.
    /// </summary>
    private void RefreshImages(Func<MenuItemInfo, Texture2D?> imageProvider)
    {
        foreach (Tile tile in _tiles)
        {
            if (!tile.Rect.gameObject.activeSelf) continue;
            Texture2D? image = tile.Row.Source?.Target?.Logo ??
                (tile.Row.Source?.Element as FunctionElement)?.Logo ??
                (tile.Row.Info is null ? null : imageProvider(tile.Row.Info));
            // Unchanged tiles are skipped, so textures and visibility are not reassigned on every
            // call.
            if (tile.Picture.texture == image && tile.Picture.gameObject.activeSelf == image is not null) continue;
            tile.Picture.texture = image;
            tile.Picture.gameObject.SetActive(image is not null);
            tile.Placeholder.gameObject.SetActive(image is null);
            if (image is not null)
            {
                // Crops the centre square; for example, 200x100 gives aspect 2 and uvRect x 0.25,
                // width 0.5. Math.Max keeps a zero height from dividing by zero.
                float aspect = (float)image.width / Math.Max(1, image.height);
                tile.Picture.uvRect = aspect > 1
                    ? new Rect((1 - 1 / aspect) / 2, 0, 1 / aspect, 1)
                    : new Rect(0, (1 - aspect) / 2, 1, aspect);
            }
        }
    }

    /// <summary>
    /// Each tile's corners are mapped into viewport space, clamped to the viewport rect, and mapped
    /// back, so the collider covers only the visible part of the tile.
    /// </summary>
    private void RefreshHitTargets()
    {
        if (_viewport is null) return;
        foreach (Tile tile in _tiles)
        {
            if (!tile.Rect.gameObject.activeSelf) continue;
            Rect rect = tile.Rect.rect;
            Vector3 first = _viewport.InverseTransformPoint(tile.Rect.TransformPoint(new Vector3(rect.xMin, rect.yMin)));
            Vector3 second = _viewport.InverseTransformPoint(tile.Rect.TransformPoint(new Vector3(rect.xMax, rect.yMax)));
            float left = Math.Max(_viewport.rect.xMin, Math.Min(first.x, second.x));
            float right = Math.Min(_viewport.rect.xMax, Math.Max(first.x, second.x));
            float bottom = Math.Max(_viewport.rect.yMin, Math.Min(first.y, second.y));
            float top = Math.Min(_viewport.rect.yMax, Math.Max(first.y, second.y));
            // A tile with 2 units or less visible in either direction loses its collider, so
            // scrolled-off tiles cannot be hit.
            if (right - left <= 2 || top - bottom <= 2) { tile.Collider.enabled = false; continue; }
            Vector3 leftBottom = tile.Rect.InverseTransformPoint(_viewport.TransformPoint(new Vector3(left, bottom)));
            Vector3 rightTop = tile.Rect.InverseTransformPoint(_viewport.TransformPoint(new Vector3(right, top)));
            tile.Collider.center = new Vector3((leftBottom.x + rightTop.x) / 2, (leftBottom.y + rightTop.y) / 2, 0);
            tile.Collider.size = new Vector3(Math.Abs(rightTop.x - leftBottom.x), Math.Abs(rightTop.y - leftBottom.y), 2);
            tile.Collider.enabled = true;
        }
    }

    private static string Initials(string name)
    {
        // Splits on the listed separators and keeps up to two words that start with a letter or
        // digit; for example, "Better-Mod pack" gives "BM", and a name with no such words gives
        // "?".
        string[] words = name.Split(new[] { ' ', '-', '_', '&', '/', ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetterOrDigit(word[0])).Take(2).ToArray();
        return words.Length == 0 ? "?" : new string(words.Select(w => char.ToUpperInvariant(w[0])).ToArray());
    }

    private static Color WithAlpha(Color color, float alpha) => new(color.r, color.g, color.b, alpha);

    /// <summary>
    /// Creates the object on the parent's layer, with pivot and anchors at the top-left; a downward
    /// y of 5 becomes an anchoredPosition y of -5.
    /// </summary>
    internal static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
    {
        RectTransform rect = new GameObject(name, new[] { Il2CppType.Of<RectTransform>() }) { layer = parent.gameObject.layer }.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }

    private static Image Paint(RectTransform rect, Color color, bool raycast = false)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// Copies the font and material from the reference label, and auto-sizes between 72% and 100%
    /// of size; for example, 17 allows sizes down to 12.24.
    /// </summary>
    internal static TextMeshProUGUI Label(Transform parent, TextMeshProUGUI reference, string value, float x, float y, float w, float h, float size, Color color)
    {
        TextMeshProUGUI label = Rect(parent, "Label", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = reference.font;
        label.fontSharedMaterial = reference.fontSharedMaterial;
        label.fontSize = size;
        label.enableAutoSizing = true;
        label.fontSizeMin = size * 0.72f;
        label.fontSizeMax = size;
        label.alignment = TextAlignmentOptions.Center;
        label.color = color;
        label.richText = false;
        label.raycastTarget = false;
        label.enableWordWrapping = false;
        label.text = value;
        return label;
    }

    /// <summary>
    /// The content is restored only when the grid currently holds it. The native view is re-shown
    /// only while no dialog or keyboard is open, but its reference is dropped either way. Clearing
    /// _page and _view makes the next Update rebuild.
    /// </summary>
    private void Suspend()
    {
        if (_scroll is not null && _nativeContent is not null && _scroll.content == _grid) _scroll.content = _nativeContent;
        if (_hiddenNativeView is not null && _dialog?.gameObject.activeSelf != true &&
            _keyboard?.gameObject.activeSelf != true)
            _hiddenNativeView.SetActive(true);
        _hiddenNativeView = null;
        if (_grid is not null && _grid.gameObject.activeSelf) _grid.gameObject.SetActive(false);
        _page = null;
        _view = null;
    }

    private void Clear()
    {
        Suspend();
        if (_grid is not null)
        {
            _grid.gameObject.SetActive(false);
            // Destroying the grid also destroys every tile under it, which is why the pool is
            // simply emptied after.
            UnityEngine.Object.Destroy(_grid.gameObject);
        }
        _tiles.Clear();
        _menu = null; _view = null; _page = null; _grid = null; _viewport = null; _nativeContent = null; _scroll = null;
        _reference = _footer = null;
        _dialog = _keyboard = null;
        _width = _height = 0; _sizePercent = 0; _cardsPerPage = 0;
    }

    /// <summary>
    /// Unsubscribing first keeps page events from reaching an object that is being torn down.
    /// </summary>
    public void Dispose()
    {
        Menu.OnPageOpened -= OnPageOpened;
        Clear();
        _artwork.Dispose();
    }

    /// <summary>
    /// Holds the parts of one tile so Bind and the refresh methods can change them without
    /// searching the hierarchy.
    /// </summary>
    private sealed class Tile
    {
        internal AiTileRow Row = null!;
        internal RectTransform Rect = null!;
        internal RawImage Picture = null!;
        internal TextMeshProUGUI Placeholder = null!;
        internal TextMeshProUGUI Title = null!;
        internal TextMeshProUGUI Kind = null!;
        internal TextMeshProUGUI Count = null!;
        internal TextMeshProUGUI Creator = null!;
        internal Image Fill = null!;
        internal Image CountShade = null!;
        internal Image Frame = null!;
        internal Mask Clip = null!;
        internal BoxCollider Collider = null!;
        internal Image[] Accents = Array.Empty<Image>();
    }
}
