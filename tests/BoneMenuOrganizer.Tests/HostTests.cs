/*
 * Runs the mod under the game host through Play and checks, from outside, what it does to
 * BoneMenu: loading and patching Menu.OpenPage, root and back navigation in the organized and
 * Regular views, and cleaning and saving settings.json. It also covers restoring the research
 * cache from its .bak copy, picking up mods and creators that register late, and unloading.
 * Persistence is checked by calling play.Host.Unload and then reading the saved files through
 * play.Setting and play.Data. Unload is also what removes the Harmony patches, after which
 * BoneMenu's own Page.Root is current again.
 */
using BoneLib.BoneMenu;
using HarmonyLib;
using Xunit;

namespace BoneMenuOrganizer.Tests;

/// <summary>Loading, BoneMenu navigation, persistence, catalog refresh and unloading (jobs 1, 15-18).</summary>
public sealed class HostTests
{
    /// <summary>
    /// The organized root in alphabetical mode: each row is a category name, two spaces and its mod
    /// count, with Other last.
    /// </summary>
    private static readonly string[] AbcRoot = ["Audio  1 mod", "Multiplayer  1 mod", "Player & Movement  1 mod", "Spawning & Sandbox  1 mod", "Visuals  1 mod", "Other  1 mod"];

    [Fact]
    public void LoaderStartsTheModAndTheRootShowsTheOrganizedView()
    {
        // The loader has started the mod, a patch is present on Menu.OpenPage, and the current
        // page is the mod's own root rather than Page.Root.
        using var play = new Play();
        Assert.Equal("Bonelib Organization", play.Mod.Info.Name);
        Assert.Contains("Bonelib Organization 1.6.5 loaded", play.Output.ToString());
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Menu), nameof(Menu.OpenPage))));
        Assert.NotSame(Page.Root, play.Current);
        Assert.Equal(AbcRoot, play.Rows);
        Assert.Contains("[ABC]", play.Screen);
    }

    [Fact]
    public void RootAndBackFollowTheOrganizedViewAndRegularLeavesBoneMenuAlone()
    {
        using var play = new Play();
        // Root leads back to the organized root, not to BoneMenu's Page.Root.
        play.Do("select 1", "root");
        Assert.Equal(AbcRoot, play.Rows);
        // Selecting the first row twice goes from Audio to the Music Player page, and back returns
        // to Audio.
        play.Do("select 1", "select 1");
        Assert.Equal("Music Player", play.Current.Name);
        Assert.Contains("Toggle", play.Rows);
        play.Do("back");
        Assert.Equal("Audio", play.Current.Name);

        // In Regular mode, root and back both land on Page.Root, including back from a mod page
        // opened there.
        play.Do("click Regular", "root");
        Assert.Same(Page.Root, play.Current);
        play.Do($"select {Array.IndexOf(play.Rows, "Music Player") + 1}", "back");
        Assert.Same(Page.Root, play.Current);
    }

    [Fact]
    public void SettingsAreCleanedOnLoadAndSavedBack()
    {
        // Every value here is out of range, blank, duplicated or unknown. The assertions below
        // show what survives: 84 becomes 80 and 7 becomes 6. In CustomOrder, "" and the second
        // case-insensitive "x" are dropped. Custom categories lose the empty Id and the repeated
        // c1, the Nonsense category is dropped, a null Source becomes "", and the Ai position with
        // a null path is removed.
        using var play = new Play(before: data =>
        {
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "settings.json"), """
                {"Mode":2,"CardSizePercent":84,"CardsPerPage":7,
                 "Categories":{"A|b|c":{"Category":"Nonsense","Source":"","Description":""},
                               "Sound Lab|Music Player|musicplayer":{"Category":"Gameplay","Source":null,"Description":null}},
                 "CustomOrder":["", "x", "X"],
                 "CustomCategories":[{"Id":"","Name":"bad"},{"Id":"c1","Name":"Tools","ColorName":"Red"},{"Id":"c1","Name":"Again"}],
                 "LastPositions":{"Alphabetical":{"Path":[" ","Gameplay"],"PageNumber":-3,"Scroll":5},"Ai":{"Path":null,"PageNumber":0,"Scroll":0}}}
                """);
        });
        // Switching to ABC restores the saved Alphabetical path, skipping its blank segment, so
        // Gameplay opens. Music Player sits there because of its saved category.
        play.Do("click ABC");
        Assert.Equal("Gameplay", play.Current.Name);
        Assert.Equal(["Music Player"], play.Rows);
        // Unloading writes settings.json and research-cache.json with its .bak copy, so the
        // cleaned values can be read back.
        play.Host.Unload();
        Assert.DoesNotContain("\"Ai\"", play.Setting("LastPositions"));
        Assert.Equal("80", play.Setting("CardSizePercent"));
        Assert.Equal("6", play.Setting("CardsPerPage"));
        Assert.Equal("""["x"]""", play.Setting("CustomOrder"));
        Assert.Equal("Tools", Assert.Single(System.Text.Json.JsonDocument.Parse(play.Setting("CustomCategories")).RootElement.EnumerateArray()).GetProperty("Name").GetString());
        string categories = play.Setting("Categories");
        Assert.DoesNotContain("Nonsense", categories);
        Assert.Contains("\"Source\":\"\"", categories);
        string cache = File.ReadAllText(Path.Combine(play.Data, "research-cache.json"));
        Assert.Contains("Sound Lab|Music Player|musicplayer", cache);
        Assert.Contains("\"ModName\": \"Music Player\"", cache);
        Assert.True(File.Exists(Path.Combine(play.Data, "research-cache.json.bak")));
    }

    [Fact]
    public void ResearchCacheFallsBackToItsBackupAndRestoresCategories()
    {
        // The main cache is not valid JSON, so the backup is read. Its entry with an empty key is
        // dropped and the other restores Performance.
        using var play = new Play(before: data =>
        {
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "research-cache.json"), "{ not json");
            File.WriteAllText(Path.Combine(data, "research-cache.json.bak"), """
                {"Mods":[{"Key":"Sound Lab|Music Player|musicplayer","Name":"Music Player","Author":"Sound Lab","ModName":"Music Player",
                          "Result":{"Category":"Performance","Source":"https://mods.example/music","Description":"Plays music."}},
                         {"Key":"","Name":"x","Author":"y","ModName":"z","Result":{"Category":"Audio","Source":"","Description":""}}]}
                """);
        });
        Assert.Contains("Performance  1 mod", play.Rows);
        Assert.Contains("Performance", play.Setting("Categories"));
        var primary = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(play.Data, "research-cache.json")));
        // The main cache is rewritten from the backup, keeping only the one valid entry.
        Assert.Single(primary.RootElement.GetProperty("Mods").EnumerateArray());
    }

    [Fact]
    public void ModsAndCreatorsThatAppearLaterArePickedUp()
    {
        using var play = new Play();
        // One mod registers at once. The other is added without registering and is still listed,
        // but with no known creator.
        play.Host.AddMod("Ragdoll Player | Parzival | | Ragdoll Player");
        var late = play.Host.AddMod("Mystery Blade | Blade Smith | | Mystery Blade", register: false);
        play.Host.Skip(1.5f);
        play.Host.Frames();
        Assert.Contains("Player & Movement  2 mods", play.Rows);
        play.Do("click Creator");
        // The unregistered mod falls under Unknown creator, the last row in the Creator view.
        Assert.Equal("Unknown creator  1 mod", play.Rows[^1]);

        // After it registers and the longer skip passes, its creator replaces Unknown creator.
        late.Register();
        play.Host.Skip(16);
        play.Host.Frames();
        Assert.Contains("Blade Smith  1 mod", play.Rows);
        Assert.DoesNotContain("Unknown creator  1 mod", play.Rows);
    }

    [Fact]
    public void UnloadingRemembersTheCategorySavesAndUnpatches()
    {
        // Unloading while inside Multiplayer returns BoneMenu to Page.Root and saves that category
        // as the last position.
        using var play = new Play();
        play.Do("select 2");
        play.Host.Unload();
        Assert.Same(Page.Root, play.Current);
        Assert.Contains("Multiplayer", play.Setting("LastPositions"));
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Menu), nameof(Menu.OpenPage)));
        // Once the patches are removed, GetPatchInfo may give null or empty lists, so both count
        // as unpatched.
        Assert.True(patches is null || patches.Prefixes.Count + patches.Postfixes.Count == 0);
        // With the patch gone, root stays on BoneMenu's own Page.Root.
        play.Do("root");
        Assert.Same(Page.Root, play.Current);
    }
}
