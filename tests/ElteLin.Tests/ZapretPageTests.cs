/*
 * Walks the zapret page through installing, running a chosen strategy, running as a service, and
 * switching the game filter and ipset settings. After each click it checks the files, the process,
 * the log or the service state.
 */
using Avalonia.Headless.XUnit;
using ElteLin.Core;
using ElteLin.Views;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;

namespace ElteLin.Tests;

public class ZapretPageTests
{
    [AvaloniaFact]
    public async Task ZapretInstallsRunsAStrategyAndSwitchesItsFiles()
    {
        using var stands = new Stands();
        using var page = new PageHost(new ZapretView());
        page.Click("УСТАНОВИТЬ");
        // Install counts as done only once Busy has cleared, ServiceBat exists and the package
        // reports version 1.9.0.
        await PageHost.Until(() => !Session.Busy && File.Exists(Session.Package.ServiceBat) && Session.Package.Version() == "1.9.0");

        // A chosen strategy runs with its own arguments.
        await PageHost.Until(() => page.Window.GetLogicalDescendants().OfType<ToggleButton>().Any(c => PageHost.Label(c) == "general (ALT)"));
        PageHost.Click(page.Find<ToggleButton>("general (ALT)"));
        Assert.Equal("general (ALT)", Session.Settings.LastStrategy);
        page.Click("ЗАПУСТИТЬ");
        await PageHost.Until(() => !Session.Busy && Bypass.IsRunning("winws"));
        var package = Session.Package;
        var args = Package.Expand(package.ReadArguments(package.Strategies().First(s => s.Name == "general (ALT)")), package.Variables(package.ReadGameFilter()), out _);
        // The expected first argument is taken from the expanded arguments and JSON-quoted, and
        // the winws log is searched for it in that form.
        var first = System.Text.Json.JsonSerializer.Serialize(args.Split(' ')[0]);
        Assert.Contains(Log.Recent(), e => e.Source == "winws" && e.Text.Contains(first));

        page.Click("СЛУЖБОЙ");
        await PageHost.Until(() => !Session.Busy && ZapretService.State() == "RUNNING");

        PageHost.Click(page.Find<ToggleButton>("TCP"));
        // The TCP chip writes its mode directly into utils/game_filter.enabled.
        Assert.Equal("tcp", File.ReadAllText(Path.Combine(Session.Package.Dir, "utils", "game_filter.enabled")));
        PageHost.Click(page.Find<ToggleButton>("НЕТ"));
        Assert.Equal(IpsetMode.None, Session.Package.ReadIpset());
        // Choosing НЕТ also keeps a backup of the previous ipset.
        Assert.True(Session.Package.HasIpsetBackup);
        ZapretService.Remove();
    }
}
