/*
 * Calls the Core classes directly rather than through pages: Hosts, Diagnostics, Driver and
 * Uninstaller. They run against the stub tools and the local GitHub server that Stands starts.
 * EnvPath swaps one environment variable for the length of a using block and restores its earlier
 * value afterwards. HostsFile uses it to point the program at a hosts file in the program folder.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

/// <summary>Hosts file, diagnostics, the WinDivert driver and uninstalling, through the stand-ins.</summary>
public class SystemTests
{
    /// <summary>Points an environment variable at a temp path of the test's own until disposed.</summary>
    private sealed class EnvPath : IDisposable
    {
        private readonly string _name;
        /// <summary>
        /// The value before the swap; it is null when the variable was unset, and Dispose then
        /// unsets it again.
        /// </summary>
        private readonly string? _before;
        public string Value { get; }

        public EnvPath(string name, string value)
        {
            (_name, _before, Value) = (name, Environment.GetEnvironmentVariable(name), value);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose() => Environment.SetEnvironmentVariable(_name, _before);
    }

    private static EnvPath HostsFile(string text)
    {
        // Paths.Root follows the folder the test's Stands or TempRoot set, so callers open one
        // first.
        var file = Path.Combine(Paths.Root, "hosts");
        File.WriteAllText(file, text);
        return new EnvPath("BRITEREL_HOSTS_FILE", file);
    }

    [Fact]
    public async Task HostsBlockIsWrittenComparedAndRemoved()
    {
        using var stands = new Stands();
        const string before = "127.0.0.1 localhost\r\n";
        using var hosts = HostsFile(before);
        var remote = await Hosts.FetchAsync();
        // No block is present yet, so the result is Missing.
        Assert.Equal(HostsState.Missing, Hosts.Compare(remote, out _, out _));

        Assert.Null(Hosts.Apply(remote));
        Assert.True(Hosts.HasOurBlock());
        Assert.Equal(HostsState.UpToDate, Hosts.Compare(remote, out _, out _));
        // The first write keeps a backup of the untouched file in the state folder.
        Assert.Equal(before, File.ReadAllText(Path.Combine(Paths.State, "hosts.backup")));
        // Writing again replaces our block instead of adding a second one.
        Assert.Null(Hosts.Apply(remote));
        // The begin marker is counted to prove the second write replaced the block.
        Assert.Single(File.ReadAllLines(hosts.Value), l => l == "# ElteLin: begin");

        Assert.Null(Hosts.Remove());
        Assert.Equal(before, File.ReadAllText(hosts.Value));
        Assert.False(Hosts.HasOurBlock());
        // With no block left, Remove returns a message instead of null.
        Assert.NotNull(Hosts.Remove());
    }

    [Fact]
    public async Task HostsRefusesBesideAHandCopiedBlock()
    {
        using var stands = new Stands();
        var remote = await Hosts.FetchAsync();
        // Copying only the first line of the fetched block by hand makes the file look like a
        // partial block.
        var first = remote.Split('\n')[0].Trim();
        using var hosts = HostsFile("127.0.0.1 localhost\r\n" + first + "\r\n");
        Assert.Equal(HostsState.Partial, Hosts.Compare(remote, out _, out _));
        // Apply refuses with a message and leaves the file as it was.
        Assert.Contains("похожий блок", Hosts.Apply(remote));
        Assert.Equal("127.0.0.1 localhost\r\n" + first + "\r\n", File.ReadAllText(hosts.Value));
    }

    [Fact]
    public async Task ConflictingServiceIsReportedAndRemoved()
    {
        using var stands = new Stands();
        Exec.Sc("create GoodbyeDPI binPath= \"sleep 60\" start= auto", 10000);
        Exec.Sc("start GoodbyeDPI", 10000);
        var package = new Package(Paths.Zapret(new Settings()));
        // Exactly one check must carry the "bypasses" fix, and it must name the running service at
        // level Bad.
        var check = Assert.Single(await Diagnostics.RunAsync(package), c => c.Fix == "bypasses");
        Assert.Equal(Level.Bad, check.Level);
        Assert.Contains("GoodbyeDPI", check.Title);

        Diagnostics.RemoveConflicts();
        Assert.Equal("", Bypass.ServiceState("GoodbyeDPI"));
        Assert.DoesNotContain(await Diagnostics.RunAsync(package), c => c.Fix == "bypasses");
    }

    [Fact]
    public void DiscordCacheFoldersAreDeleted()
    {
        using var root = new TempRoot();
        // Discord's folders are looked up under XDG_CONFIG_HOME, which points into the test root
        // here.
        using var config = new EnvPath("XDG_CONFIG_HOME", Path.Combine(root.Dir, "roaming"));
        var kept = Path.Combine(config.Value, "discord", "Local Storage");
        foreach (var dir in new[] { "discord/Cache", "discord/Code Cache", "discordptb/GPUCache", "discord/Local Storage" })
            Directory.CreateDirectory(Path.Combine(config.Value, dir));

        // Three cache folders are deleted: Cache, Code Cache and GPUCache. Local Storage is kept.
        Assert.Equal(3, Diagnostics.ClearDiscordCache());
        Assert.False(Directory.Exists(Path.Combine(config.Value, "discord", "Cache")));
        Assert.True(Directory.Exists(kept));
    }

    [Fact]
    public void DriverRemovalStopsTheBypassHoldingIt()
    {
        using var stands = new Stands();
        Assert.Null(Bypass.Start("winws2", Path.Combine(Stands.Stubs, "winws2.exe"), "", stands.Root.Dir, "test"));
        // While winws2 runs, the stub reports the driver as RUNNING.
        Assert.Equal("RUNNING", Driver.State());

        // Removing the driver stops the process that holds it, and the driver state becomes empty.
        Assert.Null(Driver.Remove());
        Assert.False(Bypass.IsRunning("winws2"));
        Assert.Equal("", Driver.State());
    }

    [Fact]
    public async Task ZapretUninstallDeletesOnlyAFolderInsideTheProgram()
    {
        using var stands = new Stands();
        // This package is built from default settings, not from Session.Package.
        var package = new Package(Paths.Zapret(new Settings()));
        var report = await ZapretUpdater.RunAsync(package, false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        Assert.Null(Bypass.Start("winws", package.Winws, "", package.Bin, "test"));

        report = Uninstaller.Zapret(package);
        Assert.True(report.Ok, report.Message);
        // Uninstalling stops the running winws, deletes the package folder and leaves no driver.
        Assert.False(package.Exists);
        Assert.False(Bypass.IsRunning("winws"));
        Assert.Equal("", Driver.State());

        var outside = Directory.CreateTempSubdirectory("eltelin-zapret-").FullName;
        try
        {
            // A package outside the program folder reports Ok, yet its folder is not deleted.
            Assert.True(Uninstaller.Zapret(new Package(outside)).Ok);
            Assert.True(Directory.Exists(outside));
        }
        finally { Directory.Delete(outside, true); }
    }

    [Fact]
    public async Task Zapret2UninstallKeepsThePreset()
    {
        using var stands = new Stands();
        Assert.True((await Zapret2.InstallAsync(false, null, CancellationToken.None)).Ok);
        Zapret2.SavePreset(Zapret2.DefaultPreset);
        Assert.Null(Zapret2.Start(Zapret2.ReadPreset()));

        Assert.True(Uninstaller.Zapret2().Ok);
        Assert.False(Bypass.IsRunning("winws2"));
        Assert.False(Directory.Exists(Zapret2.Dir));
        // The preset file survives, although Zapret2.Dir is gone.
        Assert.True(File.Exists(Zapret2.PresetFile));
    }

    [Fact]
    public async Task ByeDpiUninstallEndsTheManagerAndDeletesItsFolder()
    {
        using var stands = new Stands();
        Assert.True((await ByeDpi.InstallAsync(false, null, CancellationToken.None)).Ok);
        Assert.Null(Bypass.Start("ByeDPIManager", ByeDpi.Manager, "", ByeDpi.Dir, "test"));

        // Uninstalling ends the running manager before deleting ByeDpi.Dir.
        Assert.True(Uninstaller.ByeDpi().Ok);
        Assert.False(Bypass.IsRunning("ByeDPIManager"));
        Assert.False(Directory.Exists(ByeDpi.Dir));
    }
}
