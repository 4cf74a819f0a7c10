/*
 * Drives the real MainWindow in the headless app, and runs the built ElteLin.exe as a separate
 * process. The tests cover page switching, START/STOP, the header's tool switch, the language
 * chips, the console commands, the two developer runs and the Start.exe launcher. The process
 * tests find the executables under the repository's out folder and start them through TempRoot.Run
 * or Process.Start, using xvfb-run where a display is needed.
 */
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ElteLin.Core;

namespace ElteLin.Tests;

/// <summary>The main window, the console commands, the developer runs and the launcher, as the program starts them.</summary>
public class WindowTests
{
    /// <summary>
    /// Path of the built program, which the console and developer-run tests need to exist
    /// beforehand.
    /// </summary>
    private static string App => Path.Combine(TempRoot.Repo, "out", "App", "ElteLin.exe");

    private static MainWindow Open()
    {
        // Kept off screen and out of the tray, as for the developer runs.
        Environment.SetEnvironmentVariable("BRITEREL_DEV_OFFSCREEN", "1");
        // The variable is set before construction, so it is already in place whatever the
        // constructor reads.
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Finds a control by its automation name; First throws if no control has that name.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(c => AutomationProperties.GetName(c) == name);

    [AvaloniaFact]
    public async Task WindowOpensItsTenPagesAndStartRunsTheChosenStrategy()
    {
        using var stands = new Stands();
        // Zapret is installed first so that START has a package and strategies to run.
        Assert.True((await ZapretUpdater.RunAsync(Session.Package, false, null, CancellationToken.None)).Ok);
        var window = Open();
        // These ten page ids match the ten listed in the developer-run test.
        Assert.Equal(10, window.PageIds.Count());
        foreach (var page in window.PageIds)
        {
            // Zapret's own pages open only while ZAPRET is the chosen tool.
            if (page is not ("zapret2" or "byedpi")) window.Go("zapret");
            window.Go(page);
            Assert.Equal(page, window.Current);
        }
        window.Go("zapret");

        // START and STOP are one button whose label changes, so the same reference is clicked
        // twice.
        var start = Named<Button>(window, "START");
        PageHost.Click(start);
        await PageHost.Until(() => !Session.Busy && Bypass.IsRunning("winws"));
        // The label is awaited separately from the process, and each wait has the default twenty
        // seconds to come true.
        await PageHost.Until(() => PageHost.Label(start) == "STOP");
        PageHost.Click(start);
        await PageHost.Until(() => !Session.Busy && !Bypass.IsRunning("winws"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task HeaderSwitchMovesUpdateAndStartToZapret2()
    {
        using var stands = new Stands();
        var window = Open();
        // Clicking the header toggle alone is expected to switch the saved Section.
        PageHost.Click(Named<ToggleButton>(window, "ZAPRET 2"));
        Assert.Equal("zapret2", Session.Settings.Section);
        var update = (StackPanel)Named<Button>(window, "UPDATE").Content!;
        // The UPDATE button's last text line names the tool it will update. That line may change
        // only after the click, hence the wait rather than a direct check.
        await PageHost.Until(() => update.GetLogicalDescendants().OfType<TextBlock>().Last().Text?.StartsWith("zapret2") == true);
        window.Go("zapret");
        window.Close();
    }

    [AvaloniaFact]
    public void LanguageChipsTurnTheWindowEnglishAndBack()
    {
        using var root = new TempRoot();
        var window = Open();
        bool Shows(string text) => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);
        // Concatenates the tooltips of three header toggles so their language can be checked in
        // one string.
        string Tips() => string.Concat(new[] { "ZAPRET 2", "ABOUT", "DIAGNOSTICS" }.Select(n => ToolTip.GetTip(Named<ToggleButton>(window, n))));
        // Forces Russian first, so the test starts from a known language whatever earlier tests
        // left behind.
        window.ApplyLanguage("ru");
        Assert.True(Shows("СТРАТЕГИИ"));
        PageHost.Click(window.GetLogicalDescendants().OfType<ToggleButton>().First(c => PageHost.Label(c) == "EN"));
        Assert.Equal("en", Lang.Code);
        Assert.False(Shows("СТРАТЕГИИ"));
        Assert.True(Shows("STRATEGIES"));
        // No lowercase Cyrillic letter may remain in those tooltips once English is chosen.
        Assert.DoesNotMatch("[а-яё]", Tips());
        PageHost.Click(window.GetLogicalDescendants().OfType<ToggleButton>().First(c => PageHost.Label(c) == "RU"));
        Assert.True(Shows("СТРАТЕГИИ"));
        Assert.Contains("Ещё раз — вернуться к приложению.", Tips());
        window.Close();
    }

    [Fact]
    public async Task ConsoleStatusListsTheToolsAndStartRunsZapret2()
    {
        using var stands = new Stands();
        // Runs the built program with a console command; TempRoot.Run returns its exit code and
        // output.
        var status = TempRoot.Run(App, "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Zapret:", status.Output);
        Assert.Contains("zapret2:", status.Output);
        Assert.Contains("ByeDPI:", status.Output);

        Assert.True((await Zapret2.InstallAsync(false, null, CancellationToken.None)).Ok);
        Assert.Equal(0, TempRoot.Run(App, "start zapret2").Code);
        Assert.True(Bypass.IsRunning("winws2"));
        // "nothing" is none of the three tools that status lists, and the program must exit with
        // code 2 for it.
        Assert.Equal(2, TempRoot.Run(App, "start nothing").Code);
    }

    [Theory]
    [InlineData("--shots", ".png")]
    [InlineData("--pixel-audit", ".txt")]
    public void DeveloperRunsWriteAFilePerPage(string run, string extension)
    {
        using var root = new TempRoot();
        var dir = Path.Combine(root.Dir, "out");
        // Limits the run to the ten page ids, so exactly ten files are expected. The variable is
        // cleared in finally even if the run fails.
        Environment.SetEnvironmentVariable("BRITEREL_SHOT_ONLY", "zapret,zapret2,byedpi,configs,tune,dns,lists,status,diag,about");
        // xvfb-run -a supplies a free virtual display, and three minutes are allowed for all ten
        // pages.
        try { Assert.Equal(0, TempRoot.Run("xvfb-run", $"-a \"{App}\" {run} \"{dir}\"", timeoutMs: 180000).Code); }
        finally { Environment.SetEnvironmentVariable("BRITEREL_SHOT_ONLY", null); }
        Assert.Equal(10, Directory.EnumerateFiles(dir, "*" + extension).Count());
    }

    [Fact]
    public void LauncherStartsTheApp()
    {
        using var root = new TempRoot();
        // The launcher runs under mono inside a virtual display, and the trailing sleep keeps that
        // display open while the app starts.
        using var display = Process.Start(new ProcessStartInfo("xvfb-run", $"-a sh -c \"mono '{Path.Combine(TempRoot.Repo, "out", "Start.exe")}' && sleep 30\""))!;
        try
        {
            var started = false;
            // Polls up to 200 times at 100 ms intervals, about 20 seconds in all, for an ElteLin
            // process.
            for (var i = 0; i < 200 && !started; i++, Thread.Sleep(100)) started = Bypass.IsRunning("ElteLin");
            Assert.True(started);
        }
        finally
        {
            Bypass.Stop("ElteLin");
            // Kill(true) ends the xvfb-run process and every process under it, after the app
            // itself has been stopped by name.
            display.Kill(true);
        }
    }
}
