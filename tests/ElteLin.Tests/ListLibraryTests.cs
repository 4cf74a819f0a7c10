/*
 * Tests ListLibrary, which holds the list sets, downloads them, writes the enabled ones into each
 * engine's list files inside marked blocks, and imports and exports them. The settings of a set
 * survive a fresh Load, and several tests check this by reloading. ApplyAll only adds or replaces
 * its own blocks, so the user's lines above them stay as written, and a target whose engine is
 * absent is reported as skipped. My Sites is a special set built from ticked services plus the
 * user's own domains.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

/// <summary>The list sets of the LISTS page: downloaded from the GitHub stand-in, written into the engines, imported and exported.</summary>
public class ListLibraryTests
{
    /// <summary>A Zapret package as the engines see it: bin\winws.exe and lists\ with a user line and a loaded IPSet.</summary>
    private static Package MakePackage()
    {
        var package = new Package(Paths.Zapret(new Settings()));
        // An empty winws.exe is enough for the package to count as installed when lists are
        // applied.
        Write(package.Winws, "");
        // DomainTarget is the Zapret file that domain blocks go into. "user.example" stands for a
        // line the user wrote and must keep.
        Write(ListLibrary.DomainTarget(package), "user.example\r\n");
        Write(Path.Combine(package.Lists, "ipset-all.txt"), "203.0.113.0/24\r\n");
        return package;
    }

    private static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    [Fact]
    public async Task UpdateAsyncDownloadsEveryGithubSetFromTheStandIn()
    {
        using var stands = new Stands();
        var sets = ListLibrary.Load();
        foreach (var set in sets.Items.Where(i => i.Builtin))
        {
            var (ok, message) = await sets.UpdateAsync(set, TestContext.Current.CancellationToken);
            Assert.True(ok, message);
            // A successful download fills in both the entry count and the update time.
            Assert.True(set.Count > 0 && set.Updated != null, set.Id);
        }
        // Comments and blanks are dropped, a repeated entry after normalising counts once.
        var inside = sets.Items.Single(i => i.Id == "itdog-inside");
        Assert.Equal(["instagram.com", "facebook.com", "x.com", "rutracker.org", "linkedin.com"], sets.Lines(inside));
        Assert.True(sets.IsVpn(sets.Items.Single(i => i.Id == "itdog-meta")));

        sets.SetEnabled(inside, true);
        sets.SetEnabled(sets.Items.Single(i => i.Id == "refilter-ips"), true);
        // Stale lists sets older than the given age: none are older than an hour, and with zero
        // age the two sets just enabled are counted.
        Assert.Empty(sets.Stale(TimeSpan.FromHours(1)));
        Assert.Equal(2, sets.Stale(TimeSpan.Zero).Count);
        // A fresh Load still sees five entries, so the download result was saved.
        Assert.Equal(5, ListLibrary.Load().Items.Single(i => i.Id == "itdog-inside").Count);
    }

    [Fact]
    public void ApplyAllWritesOneMarkedBlockPerListAndKeepsTheUsersLines()
    {
        using var root = new TempRoot();
        var package = MakePackage();
        // Empty zapret2 and ciadpi executables make both engines count as installed.
        Write(Zapret2.Exe, "");
        Write(Zapret2.ListFile, "mine.example\r\n");
        Write(ByeDpi.Ciadpi, "");
        var sets = ListLibrary.Load();
        sets.Import("sites", "a.example\nb.example\n");
        sets.Import("nets", "10.0.0.0/8\n192.0.2.1\n");
        // The panel redraws on Changed: by then the lists are written.
        EngineListStatus? shown = null;
        // The handler records the zapret2 status at the moment Changed fires, which proves the
        // files are already written by then.
        sets.Changed += () => shown = ListLibrary.StatusOf("zapret2", package);

        // Applying twice must not stack blocks: the Single check below proves that each list file
        // holds exactly one block after the second run.
        for (var run = 0; run < 2; run++)
        {
            // With "hosts" the ByeDPI domains are written to hosts.txt in ByeDpi.Lists. The
            // results come back in the order the engines were given.
            var applied = sets.ApplyAll(package, ["zapret", "zapret2", "byedpi"], "hosts");
            Assert.Equal(["zapret", "zapret2", "byedpi"], applied.Select(a => a.Engine));
            Assert.All(applied, a => Assert.Equal((2, 2), (a.Report!.Domains, a.Report.Ips)));
            // The default preset has no profiles for addresses, and ByeDPI reads its lists by domain.
            Assert.Null(applied[0].Report!.IpNote);
            Assert.NotNull(applied[1].Report!.IpNote);
            Assert.NotNull(applied[2].Report!.IpNote);
        }
        var zapretDomains = File.ReadAllText(ListLibrary.DomainTarget(package));
        // The block follows the user's line and opens with the "# ElteLin lists: begin" marker,
        // with CRLF line endings throughout.
        Assert.StartsWith("user.example\r\n# ElteLin lists: begin\r\na.example\r\nb.example\r\n", zapretDomains);
        Assert.Single(ListLibrary.BlocksIn(ListLibrary.DomainTarget(package)));
        // StripBlocks returns the file text without the block, which is exactly the user's line.
        Assert.Equal("user.example\r\n", ListLibrary.StripBlocks(zapretDomains));
        Assert.StartsWith("203.0.113.0/24\r\n# ElteLin lists: begin\r\n10.0.0.0/8\r\n192.0.2.1\r\n", File.ReadAllText(Path.Combine(package.Lists, "ipset-all.txt")));
        Assert.StartsWith("mine.example\r\n", File.ReadAllText(Zapret2.ListFile));
        Assert.Single(ListLibrary.BlocksIn(Zapret2.IpsetFile));
        // The ByeDPI file gets the domains alone, with no marker and no user lines.
        Assert.Equal("a.example\r\nb.example\r\n", File.ReadAllText(Path.Combine(ByeDpi.Lists, "hosts.txt")));
        Assert.Equal(new EngineListStatus(true, 2, 2), ListLibrary.StatusOf("zapret2", package));
        Assert.Equal(new EngineListStatus(true, 2, 2), shown);

        // Outside the IPSet list mode winws ignores the addresses, and the panel says so.
        Assert.Null(package.SetIpset(IpsetMode.None));
        Assert.NotNull(sets.IpNote(package));

        // zapret2 is no target any more and nothing is on: every block goes, the user's lines stay.
        foreach (var set in sets.Items.Where(i => i.Enabled).ToList()) sets.SetEnabled(set, false);
        // With no set enabled, every block is removed, and with "" as the ByeDPI argument its
        // status reads as zero domains and zero addresses.
        var last = sets.ApplyAll(package, ["zapret", "byedpi"], "");
        Assert.Equal(["zapret", "byedpi"], last.Select(a => a.Engine));
        Assert.Equal("user.example\r\n", File.ReadAllText(ListLibrary.DomainTarget(package)));
        Assert.Equal("mine.example\r\n", File.ReadAllText(Zapret2.ListFile));
        Assert.Equal(new EngineListStatus(true, 0, 0), ListLibrary.StatusOf("byedpi", package));
    }

    [Fact]
    public void ApplyAllSkipsATargetThatIsNotInstalled()
    {
        using var root = new TempRoot();
        // zapret2's executable does not exist here, so it gets no report, a "не установлен" reason
        // instead, and no list file is created.
        var applied = ListLibrary.Load().ApplyAll(new Package(Paths.Zapret(new Settings())), ["zapret2"], "");
        Assert.Null(Assert.Single(applied).Report);
        Assert.Contains("не установлен", applied[0].Skipped);
        Assert.False(File.Exists(Zapret2.ListFile));
    }

    [Fact]
    public void MySitesHoldTickedServicesAndOwnDomains()
    {
        using var root = new TempRoot();
        var package = MakePackage();
        Write(ListLibrary.DomainTarget(package), "domain.example.abc\r\nold.example\r\n");
        var sets = ListLibrary.Load();
        Assert.True(sets.MySitesNew);
        // StartMySites ticks youtube and discord and takes the user's domains from the Zapret
        // list. The "domain.example.abc" placeholder is not taken, only "old.example".
        sets.StartMySites(package);
        Assert.Equal(["youtube", "discord"], sets.MySites.Services);
        Assert.Equal(["old.example"], sets.Stored(sets.MySites));
        Assert.False(sets.MySitesNew);

        var (domains, dropped) = sets.SetMySites(["telegram"], "rutracker.org\nhttps://www.Kinozal.tv/browse\n# mine\nnot a domain\n1.2.3.4\n");
        Assert.Equal((2, 2), (domains, dropped));
        var again = ListLibrary.Load();
        Assert.Equal(["rutracker.org", "kinozal.tv"], again.Stored(again.MySites));
        // Lines also include the domains of the ticked service, such as t.me for telegram. Count
        // equals the number of those lines.
        Assert.Contains("t.me", again.Lines(again.MySites));
        Assert.Equal(again.Lines(again.MySites).Count, again.MySites.Count);
        Assert.False(again.MySitesNew);
    }

    [Fact]
    public void ImportTellsAddressesFromDomainsAndReplacesAListOfTheSameName()
    {
        using var root = new TempRoot();
        var sets = ListLibrary.Load();
        // The three address forms, including an IPv6 range, are accepted as an Ips list. A domain
        // and junk count as the two dropped lines.
        Assert.Equal(new ImportResult(ListKind.Ips, 3, 2), sets.Import("nets", "1.2.3.4\n10.0.0.0/8\n2001:db8::/32\nexample.com\nnonsense!\n"));
        // "Nets" replaces "nets", so names match regardless of case. The new text is mostly
        // domains, so the list becomes a Domains list with the one address dropped.
        Assert.Equal(new ImportResult(ListKind.Domains, 2, 1), sets.Import("Nets", "example.com\nsub.example.org\n10.0.0.1\n"));
        var own = Assert.Single(sets.Items, i => !i.Builtin && i.Id != "my-sites");
        Assert.Equal((ListKind.Domains, 2), (own.Kind, own.Count));
        // Text in which nothing is accepted adds no set at all.
        Assert.Equal(0, sets.Import("empty", "# nothing\n!!!\n").Accepted);
        Assert.DoesNotContain(sets.Items, i => i.Title == "empty");

        sets.Remove(own);
        Assert.DoesNotContain(own, sets.Items);
    }

    [Fact]
    public void ExportThenImportZipBringsTheSetsBack()
    {
        // The archive lives in its own temporary folder so it outlasts both TempRoots below. That
        // folder is deleted at the end.
        var zip = Path.Combine(Directory.CreateTempSubdirectory("eltelin-export-").FullName, "dpi-lists.zip");
        int exported;
        using (var root = new TempRoot())
        {
            var package = MakePackage();
            // The exclude list is written in the first root only, so its reappearance in the
            // second root can only come from the archive.
            Write(Path.Combine(package.Lists, "list-exclude-user.txt"), "skip.example\r\n");
            var sets = ListLibrary.Load();
            sets.Import("nets", "10.0.0.0/8\n");
            sets.SetMySites(["discord"], "rutracker.org");
            // ExportText joins the lines of every list of the given kind with CRLF.
            Assert.Equal("10.0.0.0/8\r\n", sets.ExportText(ListKind.Ips));
            // Export returns the number of sets it wrote, which is all of them.
            exported = sets.Export(zip, package);
            Assert.Equal(sets.Items.Count, exported);
        }
        using (var root = new TempRoot())
        {
            var package = MakePackage();
            var sets = ListLibrary.Load();
            // Importing the archive brings back the same number of sets, My Sites with its service
            // and domain, and the Zapret exclude file.
            Assert.Equal(exported, sets.ImportZip(zip, package));
            var nets = Assert.Single(sets.Items, i => i.Title == "nets");
            Assert.Equal((ListKind.Ips, true), (nets.Kind, nets.Enabled));
            Assert.Equal(["10.0.0.0/8"], sets.Lines(nets));
            Assert.Equal(["discord"], sets.MySites.Services);
            Assert.Equal(["rutracker.org"], sets.Stored(sets.MySites));
            Assert.Equal("skip.example\r\n", File.ReadAllText(Path.Combine(package.Lists, "list-exclude-user.txt")));
            // A fresh Load sees the same count, so the imported sets were saved.
            Assert.Equal(nets.Count, ListLibrary.Load().Items.Single(i => i.Title == "nets").Count);
        }
        Directory.Delete(Path.GetDirectoryName(zip)!, true);
    }
}
