/*
 * Drives AI mode's card view through Play, which starts a game host with a list of mods and lets a
 * before callback write the mod's data folder first. The first two tests check the category cards:
 * paged, opened by clicking, and replaced by list rows when AiCategories is off. The third starts
 * a WebStandIn before any Play, so the two linked mods' pages can name 64-pixel icons and the
 * generated-picture step can be served. It then runs a second Play with OPENAI_API_KEY and
 * OPENAI_BASE_URL pointed at that server. These variables belong to the whole process, so they are
 * cleared in a finally block.
 */
using BoneLib.BoneMenu;
using UnityEngine.UI;
using Web;
using Xunit;

namespace BoneMenuOrganizer.Tests;

/// <summary>AI mode's photo cards and their pictures (jobs 10, 11).</summary>
public sealed class CardTests
{
    /// <summary>
    /// Three more unlinked mods in the same pipe-separated form as Play.Mods. With them, AI mode
    /// has nine categories, which spill onto a second page.
    /// </summary>
    private const string MoreMods = """
        Performance Tweaks | FPS Guild | | Performance Tweaks
        Health Tweaks | Difficulty Lab | | Health Tweaks
        NoAutoEject | Hadi | | NoAutoEject
        """;

    /// <summary>
    /// Writes settings.json into the data folder before the mod starts. The $$ raw string keeps
    /// single braces literal, so the default gives {"Mode":3,"AiCategories":true}, while passing ""
    /// leaves AiCategories out.
    /// </summary>
    private static Action<string> AiSettings(string extra = ",\"AiCategories\":true") => data =>
    {
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), $$"""{"Mode":3{{extra}}}""");
    };

    /// <summary>
    /// Each card's text as GameHost.Text gives it, with the fields joined by " | " as the
    /// assertions spell them out.
    /// </summary>
    private static string[] Cards(Play play) => play.Host.Cards().Select(Game.GameHost.Text).ToArray();

    /// <summary>
    /// Each card must hold exactly one RawImage, inactive ones included, or Single throws.
    /// </summary>
    private static RawImage[] Pictures(Play play)
        => play.Host.Cards().Select(c => c.gameObject.GetComponentsInChildren<RawImage>(true).Single()).ToArray();

    /// <summary>
    /// Runs two frames at a time until the condition holds or 30 seconds of wall-clock time pass.
    /// It then asserts, so a picture that never loads fails the test instead of hanging it.
    /// </summary>
    private static void Until(Play play, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline) play.Host.Frames(2);
        Assert.True(done());
    }

    [Fact]
    public void AiModeShowsPagedCardsThatOpenWhenClicked()
    {
        using var play = new Play(Play.Mods + "\n" + MoreMods, before: AiSettings());
        // Nine categories at six per page: the first page holds A to SS in alphabetical order, and
        // the second holds the rest, with Other after Weapons & Combat.
        Assert.Equal(["A | Audio | CATEGORY | 1 MOD", "G | Gameplay | CATEGORY | 1 MOD", "M | Multiplayer | CATEGORY | 1 MOD", "P | Performance | CATEGORY | 1 MOD", "PM | Player & Movement | CATEGORY | 1 MOD", "SS | Spawning & Sandbox | CATEGORY | 1 MOD"], Cards(play));
        Assert.StartsWith("== BoneMenu  Page 1/2", play.Screen);
        play.Do("next");
        Assert.Equal(["V | Visuals | CATEGORY | 1 MOD", "WC | Weapons & Combat | CATEGORY | 1 MOD", "O | Other | CATEGORY | 1 MOD"], Cards(play));

        // Other holds only Quick Save, whose card counts 2 pages; clicking it shows those pages as
        // cards.
        play.Do("click Other");
        Assert.Equal("Other", play.Current.Name);
        Assert.Equal(["QS | Quick Save | MOD | 2 PAGES"], Cards(play));
        play.Do("click Quick Save");
        Assert.Equal(["QS | Quick Save | MOD", "SN | Save Now | MOD"], Cards(play));

        // After these settings changes and a return to the root, all nine categories fit on one
        // page and the cards drop their mod count. A mod card also gains its creator.
        play.Do("click Settings", "select 5", "set 2 false", "set 3 true", "back", "set 4 9", "root");
        Assert.Equal(9, Cards(play).Length);
        Assert.Equal("A | Audio | CATEGORY", Cards(play)[0]);
        play.Do("click Audio");
        Assert.Equal(["MP | Music Player | Sound Lab | MOD"], Cards(play));
    }

    [Fact]
    public void CardsWithoutAiCategoriesStayAList()
    {
        // With AiCategories left out, no cards are built and the root stays a list of rows.
        using var play = new Play(before: AiSettings(""));
        Assert.Empty(Cards(play));
        Assert.Equal("Audio  1 mod", play.Rows[0]);
    }

    [Fact]
    public void CardsShowPackageIconsCoversAndAtMostEightImagesApiPictures()
    {
        // Two mods link to package pages on the local server, and ten Tool mods have no link,
        // giving twelve mods in all.
        int port = CodexConnection.FreePort();
        using var web = new WebStandIn(port);
        string linked = $"""
            Fusion | Lakatrazz | {web.Address}mods/fusion | Fusion; Fusion Spawn Menu
            Music Player | Sound Lab | {web.Address}mods/music-player | Music Player
            """;
        string unlinked = string.Join("\n", Enumerable.Range(1, 10).Select(i => $"Tool {i:00} | Maker {i} | | Tool {i:00}"));
        using (var play = new Play(linked + "\n" + unlinked, before: AiSettings()))
        {
            // At first only the two linked mods get pictures: the icons named by their pages,
            // which the server makes 64 pixels wide.
            Until(play, () => Pictures(play).Count(p => p.texture is not null) == 2);
            Assert.All(Pictures(play).Where(p => p.texture is not null), p => Assert.Equal(64, p.texture.width));
            // After this settings change every card gets a picture, even the unlinked ones.
            play.Do("click Settings", "set 2 true", "root");
            Until(play, () => Pictures(play).All(p => p.texture is not null));
            play.Do("click Interface & Tools");
            // Inside Interface & Tools every picture is 128 pixels wide, and no Images API request
            // was made, so these covers are drawn without the server.
            Until(play, () => Pictures(play).All(p => p.texture?.width == 128));
            Assert.Equal(0, web.ImageRequests);
            play.Do("click Sidebar.Status");
            // The status dialog counts the two icons found and the ten drawn covers.
            Assert.Contains("Package icons: 2 found, 0 failed. Covers: 10 drawn", Menu.OpenDialog.Message);
        }

        // The base URL ends in v1, so requests reach the server's /v1/images/generations path.
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", web.Address + "v1");
        try
        {
            using var play = new Play(linked + "\n" + unlinked, before: AiSettings(",\"AiCategories\":true,\"GenerateImages\":true"));
            play.Do("click Interface & Tools", "next");
            // Ten tools are spread over two pages, yet only eight Images API requests are made.
            // Waiting a further second and asserting again checks that the count stays at eight.
            Until(play, () => web.ImageRequests == 8 && Pictures(play).All(p => p.texture is not null));
            play.Host.Wait(1);
            Assert.Equal(8, web.ImageRequests);
            play.Do("prev");
            Until(play, () => Pictures(play).All(p => p.texture is not null));
            // Back on the first page, at least one card shows a 256-pixel picture from the Images
            // API.
            Assert.Contains(Pictures(play), p => p.texture.width == 256);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", null);
        }
    }
}
