/*
 * Checks how Package reads a Flowseal-style folder that the constructor writes fresh for each
 * test: the version from service.bat, strategies from the other .bat files, arguments joined from
 * continuation lines and expanded with the package variables, the user lists it creates, the IPSet
 * mode switch with its backup, and quoting for a service command line. Each test gets its own
 * folder through xUnit's per-test instance, and Dispose deletes it.
 */
using ElteLin.Core;
using Xunit;

namespace ElteLin.Tests;

/// <summary>Package over a Flowseal-style folder written to a temporary directory of each test.</summary>
public sealed class PackageTests : IDisposable
{
    /// <summary>
    /// A strategy file the way Flowseal writes one. The winws command runs over several lines
    /// joined by "^", and one of those lines holds only an indented "--new", so the joining has to
    /// cope with extra spaces.
    /// </summary>
    private const string General =
        "@echo off\r\nchcp 65001 > nul\r\n:: 65001 - UTF-8\r\n\r\ncd /d \"%~dp0\"\r\ncall service.bat status_zapret\r\n" +
        "set \"BIN=%~dp0bin\\\"\r\nset \"LISTS=%~dp0lists\\\"\r\ncd /d %BIN%\r\n\r\n" +
        "start \"zapret: %~n0\" /min \"%BIN%winws.exe\" --wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% ^\r\n" +
        "--filter-udp=443 --hostlist=\"%LISTS%list-general.txt\" --dpi-desync=fake --dpi-desync-fake-quic=\"%BIN%quic_initial_www_google_com.bin\" --new ^\r\n" +
        "--filter-tcp=443 --ipset=\"%LISTS%ipset-all.txt\" --dpi-desync=multisplit --dpi-desync-fake-tls=\"%BIN%tls_clienthello_www_google_com.bin\"   ^\r\n" +
        "  --new ^\r\n" +
        "--filter-tcp=%GameFilterTCP% --ipset-exclude=\"%LISTS%ipset-exclude-user.txt\" --dpi-desync=fake\r\n";

    private readonly string _dir = Directory.CreateTempSubdirectory("eltelin-package-").FullName;
    private readonly Package _package;

    /// <summary>
    /// The folder holds service.bat with LOCAL_VERSION, two strategies, the bin files they name,
    /// and the general list. ipset-all.txt has real entries, so its mode reads as Loaded.
    /// </summary>
    public PackageTests()
    {
        Write("service.bat", "@echo off\r\nset \"LOCAL_VERSION=1.9.0b\"\r\n");
        Write("general.bat", General);
        // The ALT strategy differs from "general" only by one desync method.
        Write("general (ALT).bat", General.Replace("multisplit", "fakedsplit"));
        foreach (var file in new[] { "bin/winws.exe", "bin/quic_initial_www_google_com.bin", "bin/tls_clienthello_www_google_com.bin", "lists/list-general.txt" })
            Write(file, "x");
        Write("lists/ipset-all.txt", "1.2.3.0/24\r\n5.6.7.8/32\r\n");
        _package = new Package(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private void Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void Version_IsLocalVersionOfServiceBat()
    {
        Assert.Equal("1.9.0b", _package.Version());
        File.Delete(_package.ServiceBat);
        // Without service.bat the version is an empty string, not an error.
        Assert.Equal("", _package.Version());
    }

    [Fact]
    public void Strategies_AreTheBatFilesByName_DefaultFallsBackToGeneral()
    {
        var strategies = _package.Strategies();
        // Strategy names are the .bat file names without extension, sorted, with service.bat left
        // out.
        Assert.Equal(["general", "general (ALT)"], strategies.Select(s => s.Name));
        // Default keeps a saved name that still exists, falls back to "general" otherwise, and
        // gives "" when there are no strategies.
        Assert.Equal("general (ALT)", Package.Default(strategies, "general (ALT)"));
        Assert.Equal("general", Package.Default(strategies, "removed"));
        Assert.Equal("", Package.Default([], "general"));
    }

    [Fact]
    public void ReadArguments_JoinsContinuationsIntoOneLine()
    {
        // Everything before the exe path is dropped, and each "^" break becomes a single space,
        // however much space surrounded it. For example, '.bin"   ^' followed by '  --new ^' joins
        // as '.bin" --new '.
        var args = _package.ReadArguments(_package.Strategies()[0]);
        Assert.Equal(
            "--wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% " +
            "--filter-udp=443 --hostlist=\"%LISTS%list-general.txt\" --dpi-desync=fake --dpi-desync-fake-quic=\"%BIN%quic_initial_www_google_com.bin\" --new " +
            "--filter-tcp=443 --ipset=\"%LISTS%ipset-all.txt\" --dpi-desync=multisplit --dpi-desync-fake-tls=\"%BIN%tls_clienthello_www_google_com.bin\" --new " +
            "--filter-tcp=%GameFilterTCP% --ipset-exclude=\"%LISTS%ipset-exclude-user.txt\" --dpi-desync=fake", args);
    }

    [Fact]
    public void Expand_FillsVariablesAndGameFilter_ListsUnknownOnce()
    {
        // "tcp" in the game filter file turns the TCP filter on. The expected values show
        // %GameFilterTCP% becoming 1024-65535 and %GameFilterUDP% becoming 12.
        Write("utils/game_filter.enabled", "tcp\r\n");
        var variables = _package.Variables(_package.ReadGameFilter());
        var bin = _package.Bin + Path.DirectorySeparatorChar;
        // Variable names match without regard to case, so %bin% fills in. %Odd% and %ODD% stay as
        // written and are reported once, as "Odd".
        var expanded = Package.Expand("\"%bin%winws.exe\" --wf-tcp=%GameFilterTCP% --wf-udp=%GameFilterUDP% %Odd% %ODD%", variables, out var unknown);
        Assert.Equal($"\"{bin}winws.exe\" --wf-tcp=1024-65535 --wf-udp=12 %Odd% %ODD%", expanded);
        Assert.Equal(["Odd"], unknown);
    }

    [Fact]
    public void MissingFiles_NamesOnlyAbsentQuotedPaths()
    {
        var strategy = _package.Strategies()[0];
        var expanded = Package.Expand(_package.ReadArguments(strategy), _package.Variables(_package.ReadGameFilter()), out _);
        // Only the quoted path that is absent on disk is listed. EnsureUserLists then creates it
        // and list-general-user.txt, each holding a single placeholder line.
        Assert.Equal([Path.Combine(_package.Lists, "ipset-exclude-user.txt")], Package.MissingFiles(expanded));
        _package.EnsureUserLists();
        Assert.Empty(Package.MissingFiles(expanded));
        Assert.Equal("203.0.113.113/32\r\n", File.ReadAllText(Path.Combine(_package.Lists, "ipset-exclude-user.txt")));
        Assert.Equal("domain.example.abc\r\n", File.ReadAllText(Path.Combine(_package.Lists, "list-general-user.txt")));
    }

    [Fact]
    public void SetIpset_GoesRoundAndRestoresTheRealList()
    {
        // Loaded to None moves the real list to ".backup" and writes a placeholder address. Any
        // writes an empty list. Loaded copies the backup back. RealIpsetFile points to the backup
        // while it exists.
        var list = Path.Combine(_package.Lists, "ipset-all.txt");
        var real = File.ReadAllText(list);
        Assert.Equal(IpsetMode.Loaded, _package.ReadIpset());
        Assert.Equal(list, _package.RealIpsetFile());

        Assert.Null(_package.SetIpset(IpsetMode.None));
        Assert.Equal(IpsetMode.None, _package.ReadIpset());
        Assert.Equal("203.0.113.113/32", File.ReadAllText(list).Trim());
        Assert.True(_package.HasIpsetBackup);
        Assert.Equal(list + ".backup", _package.RealIpsetFile());

        Assert.Null(_package.SetIpset(IpsetMode.Any));
        Assert.Equal(IpsetMode.Any, _package.ReadIpset());
        Assert.Equal("", File.ReadAllText(list));

        Assert.Null(_package.SetIpset(IpsetMode.Loaded));
        Assert.Equal(IpsetMode.Loaded, _package.ReadIpset());
        Assert.Equal(real, File.ReadAllText(list));
    }

    [Fact]
    public void SetIpset_RefusesLoadedWithoutBackup()
    {
        // An empty list reads as Any. Loaded is refused with an error when there is no backup to
        // take it from, and RealIpsetFile is then null.
        File.WriteAllText(Path.Combine(_package.Lists, "ipset-all.txt"), "");
        Assert.NotNull(_package.SetIpset(IpsetMode.Loaded));
        Assert.Equal(IpsetMode.Any, _package.ReadIpset());
        Assert.Null(_package.RealIpsetFile());
    }

    /// <summary>
    /// The exe path gets quotes, and every quote in the result is preceded by a backslash, so
    /// '"C:\z\a b.txt"' becomes '\"C:\z\a b.txt\"'.
    /// </summary>
    [Fact]
    public void ForServiceBinPath_QuotesExeAndEscapesInnerQuotes() =>
        Assert.Equal("\\\"C:\\z\\winws.exe\\\" --hostlist=\\\"C:\\z\\a b.txt\\\" --new",
            Package.ForServiceBinPath(@"C:\z\winws.exe", "--hostlist=\"C:\\z\\a b.txt\" --new"));
}
