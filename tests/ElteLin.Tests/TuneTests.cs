/*
 * Tests the tune page and the Tune engines behind it. Each UI test points the page at an app, runs
 * ПОДОБРАТЬ over a few test sites and reads the resulting rows back out of the window: title,
 * detail line and optional Apply button. TuneAsync writes the site list into the shared
 * Session.Settings, so each UI test saves the old list first and restores it in its finally block.
 * The tests also check what tuning leaves behind: no tool process still running, a cached score,
 * and the arguments handed on when a row's Apply is clicked.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ElteLin.Core;
using ElteLin.Views;

namespace ElteLin.Tests;

/// <summary>STRATEGIES: candidates run one by one and tried on stand-in pages, best first.</summary>
public class TuneTests
{
    /// <summary>
    /// Builds a test site address by plain concatenation onto the BRITEREL_GITHUB environment
    /// variable. If the variable is unset, C# treats the null as empty and the address starts at
    /// "/raw.githubusercontent.com".
    /// </summary>
    private static string Site(string page) => Environment.GetEnvironmentVariable("BRITEREL_GITHUB") + "/raw.githubusercontent.com/sites/" + page;

    /// <summary>The rows as shown: title and the line under it, top first.</summary>
    private static List<(string Title, string Detail, Button? Apply)> Rows(PageHost page) =>
        page.Window.GetLogicalDescendants().OfType<Border>().Where(b => b.Classes.Contains("row"))
            .Select(b => (((TextBlock)((StackPanel)((Grid)b.Child!).Children[0]).Children[0]).Text ?? "",
                          ((TextBlock)((StackPanel)((Grid)b.Child!).Children[0]).Children[1]).Text ?? "",
                          ((Grid)b.Child!).Children.OfType<Button>().FirstOrDefault()))
            .ToList();

    /// <summary>Runs ПОДОБРАТЬ on the page aimed at app with the given test sites, and waits until it ends.</summary>
    private static async Task<PageHost> TuneAsync(string app, params string[] sites)
    {
        var view = new TuneView();
        var page = new PageHost(view);
        // Replaces the global site list before the page starts, so the tune reads these sites;
        // callers restore the old list themselves.
        Session.Settings.TuneSites = sites.Select(Site).ToList();
        view.ShowEngine(app);
        page.Click("ПОДОБРАТЬ");
        // The tune runs in the background, so Busy must already be set right after the click;
        // otherwise the wait below would return at once.
        Assert.True(Session.Busy);
        // Allows two minutes, because every candidate is started and tried against every site in
        // turn.
        await PageHost.Until(() => !Session.Busy, 120000);
        // Drains pending UI work so the finished rows are in the logical tree before Rows reads
        // them.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return page;
    }

    [AvaloniaFact]
    public async Task ZapretStrategiesAreRankedFromRequestsAndTheBestGoesIntoTheCache()
    {
        using var stands = new Stands();
        var package = new Package(Paths.Zapret(Session.Settings));
        // The zapret package is installed first because the candidates are its strategies.
        Assert.True((await ZapretUpdater.RunAsync(package, false, null, CancellationToken.None)).Ok);
        // A strategy naming a file the package lacks cannot start: it goes to the bottom with the reason.
        File.WriteAllText(Path.Combine(package.Dir, "broken.bat"), "start \"zapret\" /min \"%BIN%winws.exe\" --dpi-desync-fake-tls=\"%BIN%nosuch.bin\"\r\n");
        // Kept to restore in finally, since TuneAsync overwrites the shared list.
        var sites = Session.Settings.TuneSites;
        ConfigUnit? edited = null;
        // Records the unit the page asks to edit when a row's Apply is clicked; the handler is
        // unsubscribed in finally so it does not outlive the test.
        void Edit(ConfigUnit unit) => edited = unit;
        Session.EditRequested += Edit;
        try
        {
            using var page = await TuneAsync("zapret", "ok.html", "chat.html", "nosuch.html");
            var rows = Rows(page);
            // Three working strategies plus broken.bat. nosuch.html is expected not to answer, so
            // each working strategy scores 2 of the 3 sites.
            Assert.Equal(4, rows.Count);
            Assert.All(rows.Take(3), r => Assert.StartsWith("ответили 2 из 3", r.Detail));
            Assert.Equal("broken", rows[3].Title);
            Assert.Contains("Нет файла", rows[3].Detail);
            // A row that cannot start gets no Apply button, so Rows yields null for it.
            Assert.Null(rows[3].Apply);
            Assert.Contains(Log.Recent(), e => e.Source == "winws" && e.Text.Contains("general (ALT2)"));
            // Tuning stops each candidate's winws after trying it, while the log line shows that
            // at least one strategy really ran.
            Assert.False(Bypass.IsRunning("winws"));

            // The top row is the best-ranked candidate. Clicking Apply raises EditRequested with
            // the unexpanded arguments that ReadArguments returns and the row title as Source.
            PageHost.Click(rows[0].Apply!);
            var strategy = package.Strategies().First(s => s.Name == rows[0].Title);
            Assert.NotNull(edited);
            Assert.Equal(package.ReadArguments(strategy), edited.Args);
            Assert.Equal(rows[0].Title, edited.Source);
            // Single throws on zero or duplicate entries, so the library must hold exactly one
            // entry under this key, carrying the tune's score: 2 of 3 sites, an average time and a
            // test stamp.
            var cached = Session.Library.Items.Single(i => ConfigLibrary.Key(i) == ConfigLibrary.Key(edited));
            Assert.Equal((2, 3), (cached.Ok, cached.Total));
            Assert.True(cached.AvgMs >= 0);
            Assert.NotNull(cached.Tested);

            // With the zapret service running every candidate is refused, and the service's winws runs on.
            Assert.Null(ZapretService.Install(strategy.Name, package.Winws, Package.Expand(edited.Args, package.Variables(package.ReadGameFilter()), out _)));
            // With the service installed from the top strategy's expanded arguments, a second tune
            // on one site must refuse each candidate rather than start another winws.
            using var refused = await TuneAsync("zapret", "ok.html");
            Assert.All(Rows(refused), r => Assert.StartsWith("Работает служба zapret", r.Detail));
            Assert.True(Bypass.IsRunning("winws"));
        }
        finally
        {
            // Removes the service even when an assertion fails, so later tests do not find its
            // winws still running.
            ZapretService.Remove();
            Session.EditRequested -= Edit;
            Session.Settings.TuneSites = sites;
        }
    }

    [AvaloniaFact]
    public async Task ByeDpiCandidatesAreTriedThroughCiadpisProxy()
    {
        using var stands = new Stands();
        Assert.True((await ByeDpi.InstallAsync(false, null, CancellationToken.None)).Ok);
        var sites = Session.Settings.TuneSites;
        // Saves the hook and swaps in one that only records the arguments, so Apply can be checked
        // without the real action; the old hook comes back in finally.
        var hook = Actions.PutByeArgs;
        string? put = null;
        Actions.PutByeArgs = args => put = args;
        // Log entries older than this are ignored below, so relay lines from earlier tests are not
        // counted.
        var since = DateTime.Now;
        try
        {
            using var page = await TuneAsync("byedpi", "ok.html", "chat.html");
            var rows = Rows(page);
            // Every candidate gets a row, and since both sites answer, each row scores 2 of 2.
            Assert.Equal(Tune.Candidates("byedpi", Session.Package).Count, rows.Count);
            Assert.All(rows, r => Assert.StartsWith("ответили 2 из 2", r.Detail));
            // Every candidate's requests went through its relay (one kept-alive connection each), not straight to the server.
            Assert.True(Log.Recent().Count(e => e.Source == "ciadpi" && e.Time >= since && e.Text.StartsWith("connect 127.0.0.1:")) >= rows.Count);
            // No system proxy backup is left behind, and no ciadpi process runs once the tune
            // ends.
            Assert.False(SystemProxy.HasBackup);
            Assert.False(Bypass.IsRunning("ciadpi"));

            PageHost.Click(rows[0].Apply!);
            // Row titles take the form name, ": ", arguments. For a title "x: -d1" the split gives
            // "-d1", which must be what Apply passed to the hook.
            Assert.Equal(rows[0].Title.Split(": ")[1], put);
        }
        finally
        {
            Actions.PutByeArgs = hook;
            Session.Settings.TuneSites = sites;
        }
    }

    /// <summary>
    /// Plain Fact rather than AvaloniaFact, because the engine is driven directly without a page.
    /// </summary>
    [Fact]
    public async Task ACandidateWhoseToolQuitsAtOnceIsReportedWithItsLastWords()
    {
        using var stands = new Stands();
        Assert.True((await ByeDpi.InstallAsync(false, null, CancellationToken.None)).Ok);
        // Port 0 makes the system pick a free port. Holding it open means the candidate's -p
        // option names a port that is already taken.
        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            var port = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
            var engine = Tune.Engine("byedpi", Session.Package);
            // StartAsync reports the start failure in error with a null proxy instead of throwing.
            // The tool's own "cannot listen" output is expected both there and in Failure().
            var (error, proxy) = await engine.StartAsync(new Candidate("taken", $"-p {port} -d1"), CancellationToken.None);
            Assert.Contains("cannot listen", error);
            Assert.Null(proxy);
            Assert.Contains("cannot listen", engine.Failure());
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void Zapret2CandidatesPutEachTlsStrategyIntoTheSavedPreset()
    {
        using var root = new TempRoot();
        // An empty temporary package is enough here; the candidates are counted against
        // Zapret2Strategies.Tls, one candidate for each entry.
        var candidates = Tune.Candidates("zapret2", new Package(root.Dir));
        Assert.Equal(Zapret2Strategies.Tls.Length, candidates.Count);
        Assert.Equal("multisplit:pos=1", candidates[1].Title);
        Assert.Equal("--lua-desync=multisplit:pos=1", Zapret2Strategies.TlsDesync(candidates[1].Args));
        // Each candidate carries the whole saved preset, not just its TLS desync option, so other
        // options such as the l7 filter stay in its Args.
        Assert.Contains("--filter-l7=wireguard,stun,discord", candidates[1].Args);
    }
}
