// The host example: plays the game's part with MelonLoader and BoneLib on their stand-ins. It builds
// BoneMenu and its panel, turns a mods file into registered melons with pages, loads the organizer
// as MelonLoader does, runs frames and carries out typed commands. It draws nothing.
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Game;

/// <summary>
/// Unlike the game running MelonLoader, this host emits its sample mods in memory, and their menu
/// entries only print a line. A frame is one OnUpdate call on every registered melon, with frames
/// ten milliseconds apart. The clock that mods read can be pushed ahead without waiting.
/// </summary>
public sealed class GameHost
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<MelonMod> _loaded = new();
    private float _skipped;
    private int _modCount;

    public GameHost(string userData)
    {
        Menu.Reset();
        MelonTypeBase<MelonMod>.RegisteredMelons.Clear();
        UnityEngine.Application.OpenedUrls.Clear();
        MelonEnvironment.UserDataDirectory = userData;
        Page.Root = new Page("BoneMenu", new UnityEngine.Color(0.9f, 0.9f, 0.9f));
        Panel = new GameObject("GUIMenu").AddComponent<GUIMenu>();
        BoneLib.BoneMenu.Menu.OpenPage(Page.Root);
    }

    public GUIMenu Panel { get; }

    /// <summary>Adds the mods of a mods file: `Name | Author | download link | Page A; *Button B`.</summary>
    public void AddMods(string path)
    {
        foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            AddMod(line);
    }

    /// <summary>One mod in its own assembly, as a real mod is; unregistered until Register is called.</summary>
    public MelonMod AddMod(string line, bool register = true)
    {
        string[] parts = line.Split('|').Select(p => p.Trim()).ToArray();
        string name = parts[0];
        string[] entries = (parts.Length > 3 ? parts[3] : name).Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        int number = ++_modCount;
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("SampleMod" + number), AssemblyBuilderAccess.Run);
        TypeBuilder type = assembly.DefineDynamicModule("SampleMod" + number).DefineType("SampleMod" + number, TypeAttributes.Public | TypeAttributes.Sealed, typeof(MelonMod));
        type.DefineDefaultConstructor(MethodAttributes.Public);
        var texts = new List<string>();
        foreach (string entry in entries)
        {
            string page = entry.TrimStart('*');
            texts.AddRange(entry.StartsWith('*') ? new[] { $"{name}: {page} ran" } : new[] { $"{name}: {page} / Toggle ran", $"{name}: {page} / Reset ran" });
        }
        for (int i = 0; i < texts.Count; i++)
        {
            ILGenerator il = type.DefineMethod("Run" + i, MethodAttributes.Public | MethodAttributes.Static).GetILGenerator();
            il.Emit(OpCodes.Ldstr, texts[i]);
            il.Emit(OpCodes.Call, typeof(Console).GetMethod(nameof(Console.WriteLine), new[] { typeof(string) })!);
            il.Emit(OpCodes.Ret);
        }
        Type built = type.CreateType()!;
        Action Callback(int i) => built.GetMethod("Run" + i)!.CreateDelegate<Action>();
        int next = 0;
        foreach (string entry in entries)
        {
            var color = new UnityEngine.Color(0.8f, 0.8f, 0.8f);
            if (entry.StartsWith('*')) { Page.Root.CreateFunction(entry[1..], color, Callback(next++)); continue; }
            var page = new Page(Page.Root, entry, color);
            page.CreateFunction("Toggle", color, Callback(next++));
            page.CreateFunction("Reset", color, Callback(next++));
            Page.Root.CreatePageLink(page);
        }
        var mod = (MelonMod)Activator.CreateInstance(built)!;
        // MelonLoader reads a mod's MelonInfo from an attribute on its assembly. Here the
        // attribute is built and assigned directly, so the emitted assembly carries none, and Load
        // would reject it.
        mod.Info = new MelonInfoAttribute(built, name, "1.0.0", parts.Length > 1 ? parts[1] : "", parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null);
        if (register) mod.Register();
        return mod;
    }

    /// <summary>Loads a mod assembly as MelonLoader does: its MelonInfo names the type to create.</summary>
    public MelonMod Load(Assembly assembly)
    {
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.Info = info;
        mod.Register();
        _loaded.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    public void Unload()
    {
        foreach (MelonMod mod in _loaded) { mod.OnDeinitializeMelon(); mod.Unregister(); }
        _loaded.Clear();
    }

    /// <summary>Moves the game clock on without waiting, as if that time had passed.</summary>
    public void Skip(float seconds) => _skipped += seconds;

    public void Frames(int count = 8)
    {
        for (int i = 0; i < count; i++)
        {
            // In Unity, unscaledTime is set by the engine and has no setter. Here it is the
            // stopwatch plus every Skip so far, so after Skip(60) a mod sees a minute more pass on
            // its next frame.
            Time.unscaledTime = (float)_clock.Elapsed.TotalSeconds + _skipped;
            foreach (MelonMod mod in MelonTypeBase<MelonMod>.RegisteredMelons.ToArray()) mod.OnUpdate();
            Thread.Sleep(10);
        }
    }

    public void Wait(float seconds)
    {
        var until = _clock.Elapsed + TimeSpan.FromSeconds(seconds);
        while (_clock.Elapsed < until) Frames(1);
    }

    /// <summary>Carries out one typed command and answers with what it printed.</summary>
    public string Run(string command)
    {
        string[] words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        string answer = "";
        Page current = BoneLib.BoneMenu.Menu.CurrentPage;
        switch (words[0])
        {
            case "show": answer = Show(); break;
            case "select": Row(words, current)?.OnElementSelected(); break;
            case "set": answer = Set(Row(words, current), words.Length > 2 ? words[2] : ""); break;
            case "click": answer = Click(command.Trim()[5..].Trim()); break;
            case "back": BoneLib.BoneMenu.Menu.OpenParentPage(); break;
            case "next": BoneLib.BoneMenu.Menu.NextPage(); break;
            case "prev": BoneLib.BoneMenu.Menu.PreviousPage(); break;
            case "ok": BoneLib.BoneMenu.Menu.OpenDialog?.Confirm(); break;
            case "cancel": BoneLib.BoneMenu.Menu.OpenDialog?.Cancel(); break;
            case "root": BoneLib.BoneMenu.Menu.OpenPage(Page.Root); break;
            case "wait": Wait(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            default: answer = "unknown command: " + words[0]; break;
        }
        Frames();
        return answer;
    }

    private static Element Row(string[] words, Page page)
        => page is not null && words.Length > 1 && int.TryParse(words[1], out int n) && n >= 1 && n <= page.Elements.Count ? page.Elements[n - 1] : null;

    private static string Set(Element row, string value)
    {
        switch (row)
        {
            case BoolElement b: b.SetValue(bool.Parse(value)); break;
            case IntElement i: i.SetValue(int.Parse(value)); break;
            case StringElement s: s.SetValue(value); break;
            default: return "that row takes no value";
        }
        return "";
    }

    private ScrollRect Scroll => Panel.transform.Find("Page/Content/Viewport").GetComponent<ScrollRect>();

    /// <summary>The cards shown in place of the list, when the grid has replaced it.</summary>
    public IEnumerable<Transform> Cards()
    {
        RectTransform content = Scroll.content;
        if (content == Panel.ActiveView || !content.gameObject.activeInHierarchy) return Array.Empty<Transform>();
        return Enumerable.Range(0, content.childCount).Select(content.GetChild).Where(c => c.gameObject.activeSelf);
    }

    /// <summary>The visible buttons outside the cards: the sidebar's.</summary>
    public IEnumerable<Button> Buttons()
    {
        var cards = Cards().ToHashSet();
        return Panel.gameObject.GetComponentsInChildren<Button>().Where(b => !cards.Contains(b.transform.parent)).ToArray();
    }

    public static string Text(Transform item)
        => string.Join(" | ", item.gameObject.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text.Replace("\n", " / ")).Where(t => t.Length > 0));

    public string Show()
    {
        var screen = new StringBuilder();
        Page page = BoneLib.BoneMenu.Menu.CurrentPage;
        TextMeshProUGUI footer = Panel.transform.Find("Page/Content/Footer/PageIndexText").GetComponent<TextMeshProUGUI>();
        screen.AppendLine($"== {Panel.transform.Find("Page/Content/Header/PageName").GetComponent<TextMeshProUGUI>().text}  {footer.text}".TrimEnd());
        Transform[] cards = Cards().ToArray();
        if (cards.Length > 0)
            for (int i = 0; i < cards.Length; i++)
            {
                RawImage picture = cards[i].gameObject.GetComponentsInChildren<RawImage>().FirstOrDefault();
                string image = picture?.texture is { } t ? $"  [picture {t.width}x{t.height}]" : "";
                screen.AppendLine($"  card {i + 1}: {Text(cards[i])}{image}");
            }
        else if (page is not null)
            for (int i = 0; i < page.Elements.Count; i++)
                screen.AppendLine($"  {i + 1}. {Describe(page.Elements[i])}");
        foreach (Button button in Buttons())
            screen.AppendLine($"  [{Text(button.transform)}]  ({button.gameObject.name})");
        if (BoneLib.BoneMenu.Menu.OpenDialog is { } dialog)
            screen.AppendLine($"  dialog: {dialog.Title}: {dialog.Message}{(dialog.ConfirmAction is null ? "" : "  [ok]")}{(dialog.CancelAction is null ? "" : "  [cancel]")}");
        return screen.ToString();
    }

    /// <summary>A row as the panel shows it, rich-text tags rendered away.</summary>
    private static string Describe(Element element)
    {
        string name = System.Text.RegularExpressions.Regex.Replace(element.ElementName ?? "", "<[^>]*>", "");
        return element switch
        {
            PageLinkElement => "[page] " + name,
            FunctionElement => "[function] " + name,
            BoolElement b => $"[bool] {name} = {b.Value}",
            IntElement i => $"[int] {name} = {i.Value}",
            StringElement s => $"[string] {name} = \"{s.Value}\"",
            _ => name,
        };
    }

    /// <summary>Clicks the visible button, sidebar or card, whose text (or name) is or contains the text given.</summary>
    public string Click(string text)
    {
        var targets = Buttons().Select(b => (Button: b, Text: Text(b.transform), Name: b.gameObject.name))
            .Concat(Cards().Select(c => (Button: c.gameObject.GetComponentsInChildren<Button>().First(), Text: Text(c), Name: c.gameObject.name))).ToArray();
        var match = targets.FirstOrDefault(t => t.Text.Equals(text, StringComparison.OrdinalIgnoreCase) || t.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (match.Button is null)
            match = targets.FirstOrDefault(t => t.Text.Contains(text, StringComparison.OrdinalIgnoreCase) || t.Name.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (match.Button is null) return "no visible button shows " + text;
        match.Button.onClick.Invoke();
        return "";
    }
}
