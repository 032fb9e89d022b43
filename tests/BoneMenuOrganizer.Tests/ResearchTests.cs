/*
 * Tests research without the game. A ResearchJob runs CodexConnection.ResearchAsync on four fixed
 * items, Finish polls until the job hands back a completion, and ParseResearch turns the returned
 * text into groups and evidence. The constructor puts the test output folder first on PATH and
 * points CODEX_HOME at a new temp folder, so the codex this code finds and its sign-in state
 * belong to this test alone. Dispose restores both variables. The AI-button test instead goes
 * through a Play session, where the mod stops short of Codex.
 */
using BoneLib.BoneMenu;
using Xunit;

namespace BoneMenuOrganizer.Tests;

/// <summary>
/// The AI button, and research through Codex (jobs 8, 9). Off Windows the mod stops before Codex, so
/// research runs here through the pieces it joins: ResearchJob, CodexConnection against the Codex
/// stand-in found on PATH as codex, and OrganizerLogic.ParseResearch.
/// </summary>
public sealed class ResearchTests : IDisposable
{
    /// <summary>
    /// Ids 0 to 3 are what parsed groups and evidence point back to; both Fusion items share one
    /// url, and the Quick Save url uses http.
    /// </summary>
    private static readonly MenuItemInfo[] Items =
    [
        new(0, "Fusion", "Lakatrazz", "Fusion") { Key = "Lakatrazz|Fusion|fusion", Url = "https://mods.example/fusion" },
        new(1, "Fusion Spawn Menu", "Lakatrazz", "Fusion") { Key = "Lakatrazz|Fusion|fusionspawn", Url = "https://mods.example/fusion" },
        new(2, "Music Player", "Sound Lab", "Music Player") { Key = "Sound Lab|Music Player|musicplayer", Url = "https://mods.example/music" },
        new(3, "Quick Save", "Utility Club", "Quick Save") { Key = "Utility Club|Quick Save|quicksave", Url = "http://mods.example/save" },
    ];

    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string _home = Directory.CreateTempSubdirectory("codex-home-").FullName;
    private readonly CodexConnection _codex;
    /// <summary>
    /// Keeps every Status message in arrival order, so tests can assert the exact sequence.
    /// </summary>
    private readonly List<string> _status = new();

    public ResearchTests()
    {
        // Prepending the base directory makes the codex found there win over any other on the
        // original PATH.
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("CODEX_HOME", _home);
        _codex = new CodexConnection(Path.Combine(_home, "data"));
        _codex.Status += _status.Add;
    }

    private static ResearchCompletion Finish(ResearchJob job)
    {
        // Polls every 50 ms for at most 60 s. TakeCompleted gives a completion once the job has
        // ended and null before that.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (job.TakeCompleted() is { } done) return done;
            Thread.Sleep(50);
        }
        throw new TimeoutException("research did not finish");
    }

    [Fact]
    public void AiButtonOffWindowsSaysCodexNeedsWindowsAndShowsDetails()
    {
        using var play = new Play();
        play.Do("click AI");
        // The click still stores Mode 3 even though Codex cannot start on this platform.
        Assert.Equal("3", play.Setting("Mode"));
        Assert.Contains("[Codex needs a Windows PC]", play.Screen);
        Assert.Equal("Order", Menu.OpenDialog.Title);
        Assert.Contains("Windows Codex App Server", Menu.OpenDialog.Message);
    }

    [Fact]
    public void CodexResearchEndsInCategoriesAndEvidence()
    {
        using var job = new ResearchJob();
        job.Start(Items, (items, token) => _codex.ResearchAsync(items, token));
        Assert.True(job.IsRunning);
        ResearchCompletion done = Finish(job);
        Assert.False(job.IsRunning);
        Assert.False(done.Canceled);
        // done.Items is passed with the text so the parser can match the returned ids to these
        // items.
        ResearchResult result = OrganizerLogic.ParseResearch(done.Task.Result, done.Items);
        Assert.Equal([0, 1], result.Groups.Single(g => g.Name == "Multiplayer").Ids);
        Assert.Equal([2], result.Groups.Single(g => g.Name == "Audio").Ids);
        Assert.Equal([3], result.Groups.Single(g => g.Name == "Interface & Tools").Ids);
        // Evidence is expected only for ids 0, 1 and 2, sorted here because its order is not
        // fixed; Quick Save is grouped without evidence.
        Assert.Equal([0, 1, 2], result.Evidence.Select(e => e.Id).Order());
        // Exactly two status lines are expected, in this order, with the item count taken from the
        // four items.
        Assert.Equal(["Connecting to Codex...", "Researching 4 mods with Codex..."], _status);
    }

    [Fact]
    public void SignedOutCodexAsksForDeviceSignInThenResearches()
    {
        // An empty marker file makes codex start signed out; the test later expects the file gone
        // once sign-in is done.
        File.WriteAllText(Path.Combine(_home, "signed-out"), "");
        var logins = new List<DeviceLogin>();
        _codex.LoginRequired += logins.Add;
        using var job = new ResearchJob();
        job.Start(Items, (items, token) => _codex.ResearchAsync(items, token));
        ResearchCompletion done = Finish(job);
        DeviceLogin login = Assert.Single(logins);
        Assert.True(CodexConnection.IsLoginUrl(login.Url));
        // The device code must be four digits, a hyphen and four digits.
        Assert.Matches(@"^\d{4}-\d{4}$", login.Code);
        Assert.Contains("Signed in to Codex", _status);
        Assert.Contains("\"categories\"", done.Task.Result);
        Assert.False(File.Exists(Path.Combine(_home, "signed-out")));
    }

    [Fact]
    public void StoppedResearchCompletesAsCanceled()
    {
        using var job = new ResearchJob();
        job.Start(Items, (items, token) => _codex.ResearchAsync(items, token));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!_status.Contains("Researching 4 mods with Codex...") && DateTime.UtcNow < deadline) Thread.Sleep(20);
        job.Stop();
        // Stop does not end the job at once; IsRunning stays true until the task finishes
        // unwinding.
        Assert.True(job.IsRunning);
        ResearchCompletion done = Finish(job);
        Assert.True(done.Canceled);
        // Cancellation may surface as either a canceled or a faulted task, so both are accepted.
        Assert.True(done.Task.IsCanceled || done.Task.IsFaulted);
        // A completion is handed out once; after Finish took it, nothing is left.
        Assert.Null(job.TakeCompleted());
    }

    [Fact]
    public void MissingCodexFailsTheResearch()
    {
        // PATH now holds only the empty temp folder, so no codex can be found. The failure shows
        // up inside the completed task as a FileNotFoundException, not from Start.
        Environment.SetEnvironmentVariable("PATH", _home);
        using var job = new ResearchJob();
        job.Start(Items, (items, token) => _codex.ResearchAsync(items, token));
        Assert.IsType<FileNotFoundException>(Finish(job).Task.Exception!.GetBaseException());
    }

    /// <summary>
    /// IsLoginUrl accepts only https on the exact sign-in host, with no user info and no explicit
    /// port.
    /// </summary>
    [Theory]
    [InlineData("https://auth.openai.com/codex/device", true)]
    [InlineData("http://auth.openai.com/codex/device", false)]
    [InlineData("https://auth.openai.com.example.net/codex/device", false)]
    [InlineData("https://user@auth.openai.com/codex/device", false)]
    [InlineData("https://auth.openai.com:8443/codex/device", false)]
    [InlineData("not a url", false)]
    public void OnlyHttpsSignInPagesMayOpen(string url, bool allowed) => Assert.Equal(allowed, CodexConnection.IsLoginUrl(url));

    public void Dispose()
    {
        _codex.Dispose();
        Environment.SetEnvironmentVariable("PATH", _path);
        // CODEX_HOME is removed, not restored, because the constructor set it from nothing.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Directory.Delete(_home, true);
    }
}
