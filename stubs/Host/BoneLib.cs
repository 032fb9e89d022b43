// Stand-in for BoneLib's BoneMenu (not served by any registry): pages with real paging, elements and
// their values, Menu navigation, its page event and dialogs, and the GUIMenu panel with the objects
// that mods look up in it. Nothing is drawn; the panel's objects keep their state.
using System.Runtime.CompilerServices;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        private Page _owner;
        public Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string Tooltip { get; private set; } = "";
        public void SetTooltip(string tooltip) => Tooltip = tooltip ?? "";
        public virtual void OnElementSelected() { }
        /// <summary>Takes the element off the page that it was first placed on.</summary>
        public void OnElementRemoved() { _owner?.Remove(this); _owner = null; }
        internal void PlaceOn(Page page) => _owner ??= page;
    }

    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => Callback = callback;
        public Action Callback { get; }
        public Texture2D Logo { get; set; }
        public override void OnElementSelected() => Callback?.Invoke();
    }

    public sealed class PageLinkElement : FunctionElement
    {
        public PageLinkElement(Page page) : this(page, new Holder()) { }
        private PageLinkElement(Page page, Holder holder) : base(page.Name, page.Color, () => Menu.OpenPage(holder.Page))
            => LinkedPage = holder.Page = page;
        public Page LinkedPage { get; }
        private sealed class Holder { public Page Page; }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        public void SetValue(bool value) { Value = value; _callback?.Invoke(value); }
        public override void OnElementSelected() => SetValue(!Value);
    }

    public sealed class IntElement : Element
    {
        private readonly Action<int> _callback;
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public int Value { get; private set; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }
        public void SetValue(int value) { Value = Math.Clamp(value, MinValue, MaxValue); _callback?.Invoke(Value); }
        /// <summary>Selecting steps the value up, wrapping to the minimum past the maximum.</summary>
        public override void OnElementSelected() => SetValue(Value + Increment > MaxValue ? MinValue : Value + Increment);
    }

    public sealed class StringElement : Element
    {
        private readonly Action<string> _callback;
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value; _callback = callback; }
        public string Value { get; private set; }
        public void SetValue(string value) { Value = value ?? ""; _callback?.Invoke(Value); }
    }

    public sealed class Page
    {
        private readonly List<Element> _all = new();
        private readonly int _maxElements;

        public static Page Root { get; set; }

        /// <summary>A page without a parent; a maximum of 0 keeps every row on one page.</summary>
        public Page(string name, Color color, int maxElements = 0) { Name = name; Color = color; _maxElements = maxElements; }

        public Page(Page parent, string name, Color color, int maxElements = 10) : this(name, color, maxElements) => Parent = parent;

        private Page(Page list, int index) : this(list.Name, list.Color, list._maxElements)
        {
            Parent = list;
            IsIndexedChild = true;
            IndexInList = index;
            BackgroundOpacity = list.BackgroundOpacity;
        }

        public string Name { get; }
        public Color Color { get; set; }
        public Page Parent { get; }
        public Texture2D Logo { get; set; }
        public float BackgroundOpacity { get; set; } = 1f;
        public bool IsIndexedChild { get; }
        internal int IndexInList { get; }
        /// <summary>This page's own rows; the overflow of a paged list stands in IndexPages.</summary>
        public List<Element> Elements { get; private set; } = new();
        public List<Page> IndexPages { get; } = new();
        /// <summary>-1 while the list's first page is the one shown.</summary>
        public int CurrentIndexPage { get; private set; } = -1;

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Place(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Place(new BoolElement(name, color, value, callback));
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            => Place(new IntElement(name, color, value, increment, min, max, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Place(new StringElement(name, color, value, callback));
        public PageLinkElement CreatePageLink(Page page) => Place(new PageLinkElement(page));
        public void Add(Element element) => Place(element);

        public void NextPage() { if (CurrentIndexPage < IndexPages.Count - 1) CurrentIndexPage++; }
        public void PreviousPage() { if (CurrentIndexPage >= 0) CurrentIndexPage--; }

        internal Page Shown => CurrentIndexPage >= 0 ? IndexPages[CurrentIndexPage] : this;

        private T Place<T>(T element) where T : Element
        {
            element.PlaceOn(this);
            _all.Add(element);
            Layout();
            return element;
        }

        internal void Remove(Element element)
        {
            if (_all.Remove(element)) Layout();
        }

        private void Layout()
        {
            if (_maxElements <= 0) { Elements = _all.ToList(); return; }
            Elements = _all.Take(_maxElements).ToList();
            int extra = Math.Max(0, (_all.Count - 1) / _maxElements);
            while (IndexPages.Count < extra) IndexPages.Add(new Page(this, IndexPages.Count));
            if (IndexPages.Count > extra) IndexPages.RemoveRange(extra, IndexPages.Count - extra);
            for (int i = 0; i < IndexPages.Count; i++)
                IndexPages[i].Elements = _all.Skip((i + 1) * _maxElements).Take(_maxElements).ToList();
            CurrentIndexPage = Math.Min(CurrentIndexPage, IndexPages.Count - 1);
        }

        internal void ShowIndex(int index) => CurrentIndexPage = index;
    }

    /// <summary>A dialog on screen until one of its answers is given.</summary>
    public sealed class Dialog
    {
        internal Dialog(string title, string message, Action confirm, Action cancel) { Title = title; Message = message; ConfirmAction = confirm; CancelAction = cancel; }
        public string Title { get; }
        public string Message { get; }
        public Action ConfirmAction { get; }
        public Action CancelAction { get; }
        public void Confirm() => Menu.Answer(this, ConfirmAction);
        public void Cancel() => Menu.Answer(this, CancelAction);
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; }
        public static Dialog OpenDialog { get; private set; }
        public static event Action<Page> OnPageOpened;

        /// <summary>Shows a page; a paged list shows its current index page.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenPage(Page page)
        {
            if (page is null) return;
            if (page.IsIndexedChild) page.Parent.ShowIndex(page.IndexInList);
            CurrentPage = page.IsIndexedChild ? page : page.Shown;
            OnPageOpened?.Invoke(CurrentPage);
        }

        /// <summary>Back: the parent of the list that the current page belongs to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenParentPage()
        {
            var page = CurrentPage;
            while (page is { IsIndexedChild: true }) page = page.Parent;
            if (page?.Parent is not null) OpenPage(page.Parent);
        }

        public static void NextPage() => Step(list => list.NextPage());
        public static void PreviousPage() => Step(list => list.PreviousPage());

        private static void Step(Action<Page> move)
        {
            var list = CurrentPage;
            while (list is { IsIndexedChild: true }) list = list.Parent;
            if (list is null || list.IndexPages.Count == 0) return;
            move(list);
            OpenPage(list);
        }

        /// <summary>
        /// The icon argument is ignored in this stub, which only records the dialog and switches
        /// the panel's Dialog object on, while BoneLib's dialog shows that icon.
        /// </summary>
        public static void DisplayDialog(string title, string message, Texture2D icon = null, Action confirmAction = null, Action cancelAction = null)
        {
            OpenDialog = new Dialog(title, message, confirmAction, cancelAction);
            UI.GUIMenu.Instance?.ShowDialog(true);
        }

        internal static void Answer(Dialog dialog, Action action)
        {
            if (!ReferenceEquals(OpenDialog, dialog)) return;
            OpenDialog = null;
            UI.GUIMenu.Instance?.ShowDialog(false);
            action?.Invoke();
        }

        /// <summary>Forgets the pages and handlers of a previous game session.</summary>
        public static void Reset() { CurrentPage = null; OpenDialog = null; OnPageOpened = null; Page.Root = null; }
    }
}

namespace BoneLib.BoneMenu.UI
{
    using BoneLib.BoneMenu;

    /// <summary>
    /// The BoneMenu panel: Page/Content/Header/PageName, Page/Content/Viewport (a scroll view whose
    /// content is the native element view), Page/Content/Footer/PageIndexText, Dialog and Keyboard.
    /// </summary>
    public sealed class GUIMenu : MonoBehaviour
    {
        public static GUIMenu Instance { get; private set; }
        public RectTransform ActiveView { get; private set; }
        private TextMeshProUGUI _title, _footer;
        private ScrollRect _scroll;

        protected internal override void Awake()
        {
            Instance = this;
            var page = Child(transform, "Page", 900, 700);
            var content = Child(page, "Content", 900, 700);
            _title = Child(Child(content, "Header", 900, 60), "PageName", 900, 60).gameObject.AddComponent<TextMeshProUGUI>();
            _title.font = new TMP_FontAsset();
            var viewport = Child(content, "Viewport", 860, 560);
            _scroll = viewport.gameObject.AddComponent<ScrollRect>();
            ActiveView = Child(viewport, "Elements", 860, 560);
            _scroll.content = ActiveView;
            _footer = Child(Child(content, "Footer", 900, 60), "PageIndexText", 300, 60).gameObject.AddComponent<TextMeshProUGUI>();
            Child(transform, "Dialog", 600, 300).gameObject.SetActive(false);
            Child(transform, "Keyboard", 600, 300).gameObject.SetActive(false);
            Menu.OnPageOpened += Show;
        }

        private static RectTransform Child(Transform parent, string name, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>Draws a newly opened page: its title, its page number, the scroll at the top.</summary>
        private void Show(Page page)
        {
            var list = page;
            while (list is { IsIndexedChild: true }) list = list.Parent;
            _title.text = list?.Name ?? "";
            _footer.text = list is null || list.IndexPages.Count == 0 ? "" : $"Page {list.CurrentIndexPage + 2}/{list.IndexPages.Count + 1}";
            _scroll.verticalNormalizedPosition = 1;
        }

        internal void ShowDialog(bool open) => transform.Find("Dialog").gameObject.SetActive(open);
    }
}
