using ElteLin.Core;

namespace ElteLin.Tests;

/// <summary>Zapret and zapret2 installed, run and served through the stand-ins.</summary>
public class EngineTests
{
    private const string Zapret = "Flowseal/zapret-discord-youtube";

    /// <summary>
    /// Runs the updater synchronously on a Package at the default Zapret path and fails the test at
    /// once if the install did not succeed.
    /// </summary>
    private static Package Installed()
    {
        var package = new Package(Paths.Zapret(new Settings()));
        var report = ZapretUpdater.RunAsync(package, false, null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(report.Ok, report.Message);
        return package;
    }

    [Fact]
    public async Task ZapretInstallsThenUpdatesKeepingUserFiles()
    {
        var data = Directory.CreateTempSubdirectory("eltelin-data-").FullName;
        // DataWith seeds the fresh data folder with release 1.8.5, which the first install picks
        // up.
        using var stands = new Stands(Stands.DataWith(data, Zapret + "/1.8.5"));
        var package = Installed();
        Assert.Equal("1.8.5", package.Version());
        // A user list and a game filter file are written before the update so that the test can
        // check that they survive it.
        File.WriteAllText(Path.Combine(package.Lists, "list-general-user.txt"), "example.org\r\n");
        Directory.CreateDirectory(Path.Combine(package.Dir, "utils"));
        File.WriteAllText(Path.Combine(package.Dir, "utils", "game_filter.enabled"), "tcp");

        Stands.AddRelease(data, Zapret + "/1.9.0");
        var report = await ZapretUpdater.RunAsync(package, false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        Assert.Equal("1.9.0", package.Version());
        Assert.Equal("example.org\r\n", File.ReadAllText(Path.Combine(package.Lists, "list-general-user.txt")));
        // The "tcp" written to game_filter.enabled reads back as TCP on and UDP off, which shows
        // the file was carried over.
        Assert.Equal(new GameFilter(true, false), package.ReadGameFilter());

        // A newer archive without service.bat leaves the installed version in place.
        var broken = Path.Combine(data, "releases", Zapret, "1.9.1", "zapret-discord-youtube-1.9.1.zip", "bin");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "winws.exe"), "");
        report = await ZapretUpdater.RunAsync(package, false, null, CancellationToken.None);
        Assert.False(report.Ok);
        Assert.Equal("1.9.0", package.Version());
    }

    [Fact]
    public async Task ZapretUpdateStagedForRebootKeepsTheIpsetListAndUpdateCheck()
    {
        var data = Directory.CreateTempSubdirectory("eltelin-data-").FullName;
        using var stands = new Stands(Stands.DataWith(data, Zapret + "/1.8.5"));
        var package = Installed();
        // The loaded IPSet list and the update-check flag are set here so that the test can check
        // they reach the staged copy.
        File.WriteAllText(Path.Combine(package.Lists, "ipset-all.txt"), "198.51.100.0/24\r\n");
        package.FlowsealChecksUpdates = true;
        Exec.Sc("create WinDivert binPath= WinDivert64.sys type= kernel", 10000);
        Exec.Sc("start WinDivert", 10000);
        // Windows keeps the driver in memory while a program still holds it: sc cannot stop it.
        var sc = Path.Combine(stands.Root.Dir, "held", "sc.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(sc)!);
        // The wrapper script answers "stop" with error 1051 and exit code 1, and passes every
        // other command unchanged to the stub sc.exe.
        File.WriteAllText(sc, $"#!/bin/sh\n[ \"$1\" = stop ] && {{ echo '[SC] ControlService FAILED 1051:'; exit 1; }}\nexec '{Path.Combine(Stands.Stubs, "sc.exe")}' \"$@\"\n");
        // Without the execute bit the shell could not run the wrapper as sc.exe.
        File.SetUnixFileMode(sc, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting the wrapper's folder first on PATH makes it the sc.exe that gets found, ahead of
        // the stub.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(sc) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Stands.AddRelease(data, Zapret + "/1.9.0");
        // The replacement is then scheduled in Windows' registry, which this machine has not.
        await Assert.ThrowsAnyAsync<Exception>(() => ZapretUpdater.RunAsync(package, false, null, CancellationToken.None));
        // The staged update sits next to the installed folder with ".new" appended to the folder
        // name.
        var staged = new Package(package.Dir + ".new");
        Assert.Equal("1.9.0", staged.Version());
        Assert.Equal("198.51.100.0/24\r\n", File.ReadAllText(Path.Combine(staged.Lists, "ipset-all.txt")));
        Assert.True(staged.FlowsealChecksUpdates);
    }

    [Fact]
    public async Task Zapret2InstallsStartsWithItsPresetAndStops()
    {
        using var stands = new Stands();
        var report = await Zapret2.InstallAsync(false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        Assert.True(Zapret2.Installed);

        // Start returns null on success. The log entry shows that winws2 received the preset's
        // filter arguments.
        Assert.Null(Zapret2.Start(Zapret2.ReadPreset()));
        Assert.True(Bypass.IsRunning("winws2"));
        Assert.Contains(Log.Recent(), e => e.Source == "winws2" && e.Text.Contains("--filter-l7=wireguard,stun,discord"));
        // Stop reports 1 here, for the single winws2 started above.
        Assert.Equal(1, Bypass.Stop("winws2"));
        Assert.False(Bypass.IsRunning("winws2"));
    }

    [Fact]
    public void StrategyRunsAsWinwsWithItsExpandedArguments()
    {
        using var stands = new Stands();
        var package = Installed();
        var strategy = package.Strategies().First(s => s.Name == "general");
        // Expand replaces the package variables and game filter values. Any name it cannot fill
        // goes into unknown, which must stay empty for the "general" strategy.
        var expanded = Package.Expand(package.ReadArguments(strategy), package.Variables(package.ReadGameFilter()), out var unknown);
        Assert.Empty(unknown);

        Assert.Null(Bypass.Start("winws", package.Winws, expanded, package.Bin, strategy.Name));
        var hostlist = "--hostlist=" + Path.Combine(package.Lists, "list-general.txt");
        Assert.Contains(Log.Recent(), e => e.Source == "winws" && e.Text.Contains(System.Text.Json.JsonSerializer.Serialize(hostlist)));
    }

    [Fact]
    public void ServiceInstallsRunsStopsAndGoesWithItsDriver()
    {
        using var stands = new Stands();
        var package = Installed();
        var strategy = package.Strategies()[0];
        var expanded = Package.Expand(package.ReadArguments(strategy), package.Variables(package.ReadGameFilter()), out _);

        Assert.Null(ZapretService.Install(strategy.Name, package.Winws, expanded));
        Assert.Equal("RUNNING", ZapretService.State());
        // The driver comes up after the service starts, so its state is polled up to 50 times at
        // 100 ms intervals, about five seconds in all.
        for (var i = 0; i < 50 && Bypass.DriverState("WinDivert") == ""; i++) Thread.Sleep(100);
        Assert.Equal("RUNNING", Bypass.DriverState("WinDivert"));

        Assert.Null(ZapretService.Stop());
        Assert.Equal("STOPPED", ZapretService.State());
        // Removing the service also removes the WinDivert driver: both states then read as empty.
        ZapretService.Remove();
        Assert.Equal("", ZapretService.State());
        Assert.Equal("", Bypass.DriverState("WinDivert"));
    }

    [Fact]
    public void TcpTimestampsAreTurnedOn()
    {
        using var stands = new Stands();
        Assert.Contains("Timestamps                 : disabled", Exec.Run("netsh.exe", "interface tcp show global", 10000).All);
        Diagnostics.EnableTcpTimestamps();
        Assert.Contains("Timestamps                 : enabled", Exec.Run("netsh.exe", "interface tcp show global", 10000).All);
    }
}
