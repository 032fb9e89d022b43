/*
 * Drives the organizer through Play sessions with text commands: click a sidebar button, select
 * the nth row counting from 1, set a row's value, back, root, next, ok and cancel. After each step
 * it checks the rows, screen text, dialogs and saved settings.json. Several tests seed
 * settings.json before load through Settings, so the mod starts in a chosen mode with chosen
 * categories. The last test reuses one folder across two sessions to show that page and scroll
 * position survive a relaunch.
 */
using BoneLib.BoneMenu;
using UnityEngine.UI;
using Xunit;

namespace BoneMenuOrganizer.Tests;

/// <summary>The modes and tools reached through the sidebar, clicked as a player would (jobs 2-7, 12-14).</summary>
public sealed class SidebarTests
{
    /// <summary>
    /// Saved settings with Mode 4 and the given categories array, empty by default.
    /// </summary>
    private static string CustomSettings(string categories = "[]")
        => $$"""{"Mode":4,"CustomCategories":{{categories}}}""";

    /// <summary>
    /// Finds a sidebar button by its game object name, "Sidebar." plus its label, and returns its
    /// Image, whose colour marks the active mode and whose sprite follows the rounded-boxes option.
    /// </summary>
    private static Image Fill(Play play, string button) => play.Host.Buttons().Single(b => b.gameObject.name == "Sidebar." + button).GetComponent<Image>();

    /// <summary>
    /// Fits Play's before hook: creates the data folder, which does not exist yet, and writes
    /// settings.json so the mod loads it.
    /// </summary>
    private static Action<string> Settings(string json) => data =>
    {
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), json);
    };

    [Fact]
    public void AbcGroupsModsInCategoriesWithFoldersAndCounts()
    {
        using var play = new Play();
        play.Do("click ABC", "select 2");
        // Only the active mode's button changes colour; the inactive ones share one colour.
        Assert.NotEqual(Fill(play, "Creator").color, Fill(play, "ABC").color);
        Assert.Equal(Fill(play, "Creator").color, Fill(play, "Settings").color);
        Assert.Equal(["Fusion"], play.Rows);
        play.Do("select 1");
        Assert.Equal(["Fusion", "Fusion Spawn Menu"], play.Rows);
        // The sixth category row is "Other", where the Utility Club mod lands.
        play.Do("root", "select 6");
        Assert.Equal("Other", play.Current.Name);
        play.Do("select 1");
        Assert.Equal(["Quick Save", "Save Now"], play.Rows);

        // Row 5 of Settings is the display options page; hiding counts and showing creator names
        // changes both labels, the category row losing its count and the mod row gaining its
        // creator after two spaces.
        play.Do("click Settings", "select 5", "set 2 false", "set 3 true", "root");
        Assert.Equal("Audio", play.Rows[0]);
        play.Do("select 1");
        Assert.Equal(["Music Player  Sound Lab"], play.Rows);
    }

    [Fact]
    public void CreatorGroupsByAuthorWithUnknownLast()
    {
        using var play = new Play();
        // Adds a page with no mod behind it; after 1.5 s of skipped time it is listed under
        // Unknown creator, which sorts last and not alphabetically.
        play.Host.AddMod("Stray Page | | | Stray Page", register: false);
        play.Host.Skip(1.5f);
        play.Do("click Creator");
        // Counts use "mod" for one and "mods" for more.
        Assert.Equal(["Bonelab Tools  1 mod", "Lakatrazz  1 mod", "Sandbox Co  1 mod", "Sound Lab  2 mods", "Utility Club  1 mod", "Unknown creator  1 mod"], play.Rows);
        Assert.Contains("[Grouped by creator]", play.Screen);
        // Row 4 is Sound Lab, whose two mods are listed by name.
        play.Do("select 4");
        Assert.Equal(["Echolocation Settings", "Music Player"], play.Rows);
    }

    [Fact]
    public void RegularShowsThePlainBoneMenuRoot()
    {
        using var play = new Play();
        play.Do("click Regular");
        Assert.Same(Page.Root, play.Current);
        // Regular lists every BoneMenu page in registration order, including the second pages of
        // Fusion and Quick Save.
        Assert.Equal(["Fusion", "Fusion Spawn Menu", "Flat Player", "Music Player", "Echolocation Settings", "Spawn Gun Plus", "Quick Save", "Save Now"], play.Rows);
        Assert.Equal("0", play.Setting("Mode"));
    }

    [Fact]
    public void CustomArrowsMoveModsAndSaveTheOrder()
    {
        using var play = new Play();
        play.Do("click Custom");
        // Custom shows one row per mod, so six rows rather than the eight pages.
        Assert.Equal(["Fusion", "Flat Player", "Music Player", "Echolocation Settings", "Spawn Gun Plus", "Quick Save"], play.Rows);
        Assert.Contains("(Up: Spawn Gun Plus)", play.Screen);
        // Down on Fusion swaps it with Flat Player; Up on Quick Save swaps it with Spawn Gun Plus.
        play.Do("click Down: Fusion", "click Up: Quick Save");
        Assert.Equal(["Flat Player", "Fusion", "Music Player", "Echolocation Settings", "Quick Save", "Spawn Gun Plus"], play.Rows);
        play.Do("click Up: Flat Player");
        Assert.Equal("Flat Player", play.Rows[0]);
        // The order is saved as creator|name keys, starting with the new first mod.
        Assert.StartsWith("""["Bonelab Tools|Flat Player","Lakatrazz|Fusion",""", play.Setting("CustomOrder"));
    }

    [Fact]
    public void CategoryEditorCreatesRenamesRecoloursMovesFillsAndDeletes()
    {
        using var play = new Play(before: Settings(CustomSettings()));
        play.Do("click Edit categories");
        Assert.Equal("Edit custom categories", play.Current.Name);
        // Each category is built through the same row sequence, and its colour name is read from
        // the saved CustomCategories JSON.
        play.Do("set 1 Gear", "select 2", "select 3");
        Assert.Equal("Gear", play.Current.Name);
        Assert.Contains("\"ColorName\":\"Blue\"", play.Setting("CustomCategories"));
        play.Do("set 1 Tools", "select 2", "select 3", "select 7");
        Assert.Contains("\"Name\":\"Tools\",\"ColorName\":\"Red\"", play.Setting("CustomCategories"));

        play.Do("select 4");
        Assert.Equal("Mods in Tools", play.Current.Name);
        play.Do("select 2");
        // Row 2 toggles Flat Player into Tools, which is saved at once to CustomAssignments.
        Assert.StartsWith("[x] Flat Player", play.Rows[1]);
        Assert.Contains("Bonelab Tools|Flat Player", play.Setting("CustomAssignments"));
        play.Do("select 3", "select 3");
        // Pressing row 3 twice leaves Fusion marked [+], not [x].
        Assert.StartsWith("[+] Fusion", play.Rows[2]);

        play.Do("click Edit categories", "set 1 Audio", "select 3", "select 5");
        Assert.Equal("Audio", play.Current.Name);
        // Row 5 moved Audio ahead of Tools in the saved order.
        Assert.Matches("\"Name\":\"Audio\".*\"Name\":\"Tools\"", play.Setting("CustomCategories"));
        play.Do("select 7");
        // Deleting asks for confirmation first; the category is removed only after ok.
        Assert.Equal("Delete category?", Menu.OpenDialog.Title);
        play.Do("ok");
        Assert.DoesNotContain("Audio", play.Setting("CustomCategories"));

        play.Do("click Custom");
        // Only Tools is left with its one mod; the other five mods fall into Uncategorized.
        Assert.Equal(["Tools  1 mod", "Uncategorized  5 mods"], play.Rows);
    }

    [Fact]
    public void BadCategoryNamesShowTheNameDialog()
    {
        using var play = new Play(before: Settings(CustomSettings("""[{"Id":"t","Name":"Tools"}]""")));
        // Each name must be refused: blank, 41 characters, the reserved names and a
        // case-insensitive duplicate of Tools. Every time the dialog opens and the saved list
        // keeps its single category.
        foreach (string name in new[] { " ", new string('x', 41), "BoneMenu", "uncategorized", "TOOLS" })
        {
            play.Do("click Edit categories", "set 1 " + name, "select 3");
            Assert.Equal("Category name", Menu.OpenDialog?.Title);
            play.Do("ok");
        }
        Assert.Single(System.Text.Json.JsonDocument.Parse(play.Setting("CustomCategories")).RootElement.EnumerateArray());
    }

    [Fact]
    public void AddModPickerAddsToTheCategoryAndCancels()
    {
        using var play = new Play(before: Settings(CustomSettings("""[{"Id":"t","Name":"Tools","ColorName":"Mint"}]""")));
        // The seeded Tools category starts empty, and the Add mod button is not shown on the
        // category list.
        Assert.Equal(["Tools  0 mods", "Uncategorized  6 mods"], play.Rows);
        Assert.DoesNotContain("[Add mod]", play.Screen);
        play.Do("select 1", "click Add mod");
        Assert.Equal("BoneMenu - choose a mod", play.Current.Name);
        // Choosing row 1 returns to Tools without adding a mod, as the single row checked later
        // shows.
        play.Do("select 1");
        Assert.Equal("Tools", play.Current.Name);
        play.Do("click Add mod");
        // Music Player's row is found by name, then one is added for select's counting from 1.
        play.Do($"select {Array.IndexOf(play.Rows, "Music Player") + 1}");
        Assert.Equal("Tools", play.Current.Name);
        Assert.Equal(["Music Player"], play.Rows);
        Assert.Contains("[Added to Tools]", play.Screen);
    }

    [Fact]
    public void SettingsPageChangesEveryOptionAndOpensItsDialogs()
    {
        using var play = new Play();
        // Rows 1 to 4 of Settings hold the general options, each saved as soon as it is set.
        play.Do("click Settings", "set 1 true", "set 2 true", "set 3 80", "set 4 9");
        Assert.Equal("true", play.Setting("AiCategories"));
        Assert.Equal("true", play.Setting("GenerateImages"));
        Assert.Equal("80", play.Setting("CardSizePercent"));
        Assert.Equal("9", play.Setting("CardsPerPage"));
        Assert.Equal("Bonelib Organization settings", play.Current.Name);

        Assert.NotNull(Fill(play, "ABC").sprite);
        play.Do("select 5", "set 1 false", "set 2 false", "set 3 true", "set 4 false");
        // Turning rounded boxes off removes the sprite from the sidebar buttons.
        Assert.Null(Fill(play, "ABC").sprite);
        Assert.Equal("Display options", play.Current.Name);
        Assert.Equal(["false", "false", "true", "false"], new[] { "RoundedBoxes", "ShowModCounts", "ShowCreatorNames", "RememberCategoryPage" }.Select(play.Setting));

        play.Do("back", "select 6");
        // With no research done, the overview counts 0 of 6 mods researched.
        Assert.Equal(["Installed mods: 6", "Researched: 0 / 6", "All installed mods", "Needs research"], play.Rows);
        play.Do("select 1");
        Assert.Contains("6 mods supply 8 BoneMenu entries", Menu.OpenDialog.Message);
        play.Do("ok", "select 3", "select 2");
        Assert.Equal("Flat Player", Menu.OpenDialog.Title);
        // Flat Player gets a category even though nothing has been researched.
        Assert.Contains("Creator: Bonelab Tools\nCategory: Player & Movement", Menu.OpenDialog.Message);

        // Two backs return to Settings, where row 8 asks before refreshing research and row 9
        // reports that nothing is running.
        play.Do("ok", "back", "back", "select 8");
        Assert.Equal("Refresh AI research?", Menu.OpenDialog.Title);
        play.Do("ok");
        Assert.Contains("[Codex needs a Windows PC]", play.Screen);
        play.Do("cancel", "click Settings", "select 9");
        Assert.Contains("[No research running]", play.Screen);
    }

    [Fact]
    public void StatusOpensTheDetailsAndItsConfirmOpensTheReport()
    {
        using var play = new Play();
        play.Do("click Sidebar.Status");
        Assert.Equal("Order", Menu.OpenDialog.Title);
        // With no research.html present, the status dialog has no confirm action.
        Assert.Null(Menu.OpenDialog.ConfirmAction);
        play.Do("cancel");
        Directory.CreateDirectory(play.Data);
        File.WriteAllText(Path.Combine(play.Data, "research.html"), "<table></table>");
        play.Do("click Sidebar.Status", "ok");
        // Once the report exists, confirming opens its url.
        Assert.EndsWith("/BoneMenuOrganizer/research.html", Assert.Single(UnityEngine.Application.OpenedUrls));
    }

    [Fact]
    public void SwitchingModesAndRelaunchingReturnToTheRememberedPage()
    {
        // Twelve mods by one creator fill more than one page; page 1 holds Gun 01 to Gun 10, so
        // "next" starts page 2 at Gun 11.
        string mods = string.Join("\n", Enumerable.Range(1, 12).Select(i => $"Gun {i:00} | Armory | | Gun {i:00}"));
        string folder = Directory.CreateTempSubdirectory("organizer-").FullName;
        using (var play = new Play(mods, folder))
        {
            play.Do("select 1", "next");
            Assert.Equal("Gun 11", play.Rows[0]);
            ScrollRect scroll = play.Host.Panel.transform.Find("Page/Content/Viewport").GetComponent<ScrollRect>();
            scroll.verticalNormalizedPosition = 0.25f;
            // Switching to another mode and back restores both the page and the scroll position.
            play.Do("click Creator", "click ABC");
            Assert.Equal("Gun 11", play.Rows[0]);
            Assert.Equal(0.25f, scroll.verticalNormalizedPosition);
            // The session ends in Creator, so the relaunch must switch back to ABC to restore the
            // page.
            play.Do("click Creator");
        }
        using (var play = new Play(mods, folder))
        {
            play.Do("click ABC");
            // A new session in the same folder reopens page 2 with the saved scroll position.
            Assert.Equal(["Gun 11", "Gun 12"], play.Rows);
            Assert.Contains("Page 2/2", play.Screen);
            Assert.Equal(0.25f, play.Host.Panel.transform.Find("Page/Content/Viewport").GetComponent<ScrollRect>().verticalNormalizedPosition);
        }
        // The folder was passed in, so Play leaves it and the test deletes it.
        Directory.Delete(folder, true);
    }
}
