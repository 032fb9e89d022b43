/*
 * Runs one game session for a test. It builds a GameHost in a fresh temp folder or in a folder the
 * caller supplies, registers each mod line, and lets the caller seed the data folder. It then
 * captures console output, loads the organizer assembly and advances frames so the mod's menu
 * exists. Tests drive the session through Do and read back rows, screen text and saved settings.
 * Dispose unloads the mod and deletes the folder only if the session created it.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneMenuOrganizer.Tests;

/// <summary>A game session in a temporary UserData folder, with the mod loaded as the host example loads it.</summary>
internal sealed class Play : IDisposable
{
    /// <summary>
    /// Six mods in pipe-separated fields that supply eight BoneMenu pages between them, since
    /// Fusion and Quick Save list two pages each; tests rely on these exact counts.
    /// </summary>
    internal const string Mods = """
        Fusion | Lakatrazz | https://mods.example/fusion | Fusion; Fusion Spawn Menu
        Flat Player | Bonelab Tools | https://mods.example/flat-player | Flat Player
        Music Player | Sound Lab | https://mods.example/music-player | Music Player
        Echolocation | Sound Lab | | Echolocation Settings
        Spawn Gun Plus | Sandbox Co | https://mods.example/spawn-gun | Spawn Gun Plus
        Quick Save | Utility Club | | Quick Save; *Save Now
        """;

    /// <summary>
    /// True only when the constructor made the temp folder, so a folder passed in for reuse across
    /// sessions survives Dispose.
    /// </summary>
    private readonly bool _ownsFolder;

    internal Play(string mods = Mods, string folder = null, Action<string> before = null)
    {
        _ownsFolder = folder is null;
        Folder = folder ?? Directory.CreateTempSubdirectory("organizer-").FullName;
        Host = new GameHost(Folder);
        // Lines are trimmed and blank ones dropped, so the raw string's indentation and trailing
        // newline add no mods.
        foreach (string line in mods.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)) Host.AddMod(line);
        // Runs after the mods are added but before the mod loads, so files written into Data, such
        // as settings.json, are what the mod reads at startup.
        before?.Invoke(Data);
        Output = new StringWriter();
        // Console output is process-wide, so it is redirected before Load to catch startup output,
        // and test parallelization is off for the assembly.
        Console.SetOut(Output);
        Mod = (BoneMenuOrganizerMod)Host.Load(Assembly.Load("BoneMenuOrganizer"));
        Host.Frames();
    }

    internal string Folder { get; }
    internal string Data => Path.Combine(Folder, "BoneMenuOrganizer");
    internal GameHost Host { get; }
    internal BoneMenuOrganizerMod Mod { get; }
    internal StringWriter Output { get; }
    internal Page Current => Menu.CurrentPage;

    /// <summary>The rows of the page on screen, as plain text.</summary>
    internal string[] Rows => Current.Elements.Select(e => OrganizerLogic.PlainName(e.ElementName)).ToArray();

    internal string Do(params string[] commands) => string.Concat(commands.Select(Host.Run));

    internal string Screen => Host.Show();

    /// <summary>
    /// Re-serializes one property of the saved settings, so tests compare JSON text: a number reads
    /// "3", a boolean "true", a string keeps its quotes.
    /// </summary>
    internal string Setting(string name) => System.Text.Json.JsonSerializer.Serialize(System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "settings.json"))).RootElement.GetProperty(name));

    public void Dispose()
    {
        Host.Unload();
        // Puts a real stdout writer back, because the redirect in the constructor outlives this
        // session otherwise.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (_ownsFolder) Directory.Delete(Folder, true);
    }
}
