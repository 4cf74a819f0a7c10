/*
 * Tests the ByeDPI install, how connecting sets and stopping restores the current user's system
 * proxy, how list modes and ports end up in the arguments, and how the Manager settings are saved.
 * Tests that install create a Stands scope first; the others use a TempRoot.
 */
using System.Net;
using ElteLin.Core;

namespace ElteLin.Tests;

/// <summary>ByeDPI installed, connected through the system proxy and its Manager's settings, through the stand-ins.</summary>
public class ByeDpiTests
{
    /// <summary>
    /// The current user's Internet Settings key, where the system proxy's ProxyServer value is
    /// stored.
    /// </summary>
    private const string Key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    private static void Install()
    {
        // Blocks on the install so the synchronous tests can use it; on failure the report's
        // message becomes the assertion text.
        var report = ByeDpi.InstallAsync(false, null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(report.Ok, report.Message);
    }

    /// <summary>
    /// Returns reg.exe's full query output, so the checks only test that it contains the expected
    /// proxy.
    /// </summary>
    private static string Proxy() => Exec.Run("reg.exe", $"query \"{Key}\" /v ProxyServer", 10000).All;

    [Fact]
    public async Task InstallKeepsTheUsersConfigOnReinstall()
    {
        using var stands = new Stands();
        Install();
        Assert.True(ByeDpi.Installed);
        Assert.Equal("2.3.1", ByeDpi.Version());
        // Writes a user setting before the second install; the assertion after it shows that
        // reinstalling keeps these arguments.
        File.WriteAllText(ByeManagerSettings.File, "{\"ByeDpiArguments\":\"-d1\"}");

        var report = await ByeDpi.InstallAsync(true, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        Assert.Equal("-d1", ByeManagerSettings.Load().Arguments);
    }

    [Fact]
    public async Task ConnectProxiesRequestsAndStopRestoresTheEarlierProxy()
    {
        using var stands = new Stands();
        Install();
        // An earlier proxy is set first, so the test can show that stopping puts it back.
        Exec.Run("reg.exe", $"add \"{Key}\" /v ProxyServer /t REG_SZ /d \"corp:3128\" /f", 10000);
        var port = Stands.FreePort();

        // A null result means Connect succeeded; the system proxy then points at the local SOCKS
        // port.
        Assert.Null(ByeDpi.Connect("-d1", port, ""));
        Assert.Contains($"socks=127.0.0.1:{port}", Proxy());
        using var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}") });
        var page = await http.GetStringAsync(Environment.GetEnvironmentVariable("BRITEREL_GITHUB") + "/raw.githubusercontent.com/sites/ok.html");
        Assert.Contains("stand-in site ok", page);
        Assert.Contains(Log.Recent(), e => e.Source == "ciadpi" && e.Text.Contains("connect"));

        // Stopping ends ciadpi, restores corp:3128 and discards the backup.
        ByeDpi.StopConnection();
        Assert.False(Bypass.IsRunning("ciadpi"));
        Assert.Contains("corp:3128", Proxy());
        Assert.False(SystemProxy.HasBackup);

        // Changed by another program meanwhile: left as it is.
        Assert.Null(ByeDpi.Connect("-d1", port, ""));
        Exec.Run("reg.exe", $"add \"{Key}\" /v ProxyServer /t REG_SZ /d \"other:8080\" /f", 10000);
        ByeDpi.StopConnection();
        Assert.Contains("other:8080", Proxy());
    }

    [Fact]
    public void ListModesLimitTheStrategyAndNameWhatIsMissing()
    {
        using var root = new TempRoot();
        // An empty mode leaves the arguments unchanged and reports no list problem.
        Assert.Equal("-d1", ByeDpi.LimitToLists("-d1", ""));
        Assert.Null(ByeDpi.ListProblem(""));
        foreach (var (mode, option) in new[] { ("hosts", "--hosts"), ("ipset", "--ipset") })
        {
            var file = Path.Combine(ByeDpi.Lists, mode + ".txt");
            // Each mode puts its option and quoted file path before the arguments. The file is
            // reported as missing, then as empty when it holds only a newline, and as fine once it
            // lists a host.
            Assert.Equal($"{option} \"{file}\" -d1", ByeDpi.LimitToLists("-d1", mode));
            Assert.Contains("Нет файла", ByeDpi.ListProblem(mode));
            Directory.CreateDirectory(ByeDpi.Lists);
            File.WriteAllText(file, "\n");
            Assert.Contains("пуст", ByeDpi.ListProblem(mode));
            File.WriteAllText(file, "example.org\n");
            Assert.Null(ByeDpi.ListProblem(mode));
        }
        Assert.Equal("-i 127.0.0.1 -p 1080 -d1", ByeDpi.BuildArguments("-d1", "127.0.0.1", 1080));
        // Keys that only ciadpi on Linux has are left out.
        Assert.Equal("-i 127.0.0.1 -p 1080 -d1 -s1", ByeDpi.BuildArguments("-D -d1 -w /run/x.pid -S -s1", "127.0.0.1", 1080));
        // When the arguments already contain -p2000, no -p 1080 is added. Stripping the -i part
        // leaves exactly the user's arguments.
        Assert.Equal("-p2000 -d1", ByeDpi.BuildArguments("-p2000 -d1", "0.0.0.0", 1080).Replace("-i 0.0.0.0 ", ""));
    }

    [Fact]
    public void ManagerSettingsKeepKeysTheyDoNotKnow()
    {
        using var root = new TempRoot();
        Directory.CreateDirectory(Path.GetDirectoryName(ByeManagerSettings.File)!);
        File.WriteAllText(ByeManagerSettings.File, "{\"Language\":\"en\",\"ByeDpiPort\":1080,\"RoutingMode\":2}");
        var settings = ByeManagerSettings.Load();
        settings.Port = 2080;
        settings.Routing = 0;
        settings.Save(true);

        var text = File.ReadAllText(ByeManagerSettings.File);
        Assert.Contains("\"Language\": \"en\"", text);
        Assert.Equal(2080, ByeManagerSettings.Load().Port);
        // Saving the strategy leaves the routing as the Manager wrote it.
        Assert.Equal(2, ByeManagerSettings.Load().Routing);
    }
}
