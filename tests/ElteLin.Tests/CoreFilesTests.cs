/*
 * Exercises three core helpers: the archive check that refuses entry paths climbing out of the
 * extraction folder, the dotted version comparison behind update checks, and the file swap that
 * puts the old file back after a failed replacement. Each test builds its inputs itself, either in
 * memory or in a temporary folder that Dispose removes.
 */
using System.IO.Compression;
using ElteLin.Core;
using Xunit;

namespace ElteLin.Tests;

public sealed class CoreFilesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder under the
    /// system temp path.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("eltelin-core-").FullName;

    public void Dispose()
    {
        // Cleanup errors are swallowed so that a file still held open cannot turn a passing test
        // into a failure.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Builds an archive in memory with one single-character entry per name, then reopens the same
    /// bytes for reading, as a downloaded archive would be.
    /// </summary>
    private static ZipArchive Zip(params string[] names)
    {
        var data = new MemoryStream();
        // leaveOpen is true because disposing a create-mode archive writes its central directory
        // and would otherwise close the MemoryStream that the read-mode archive still needs.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            foreach (var name in names)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("x");
            }
        // The stream is rewound so that the read-mode archive starts at its first byte and not at
        // the end of what was just written.
        data.Position = 0;
        return new ZipArchive(data, ZipArchiveMode.Read);
    }

    [Fact]
    public void CheckRefusesAnEntryThatClimbsOut()
    {
        using var zip = Zip("ok.txt", "../evil.txt");
        // Check returns something that names the offending entry, and returns null only when every
        // entry is acceptable.
        Assert.Contains("../evil.txt", SafeZip.Check(zip));
    }

    [Fact]
    public void CheckAcceptsANormalArchive()
    {
        using var zip = Zip("pkg/", "pkg/bin/winws.exe", "pkg/lists/list-general.txt");
        Assert.Null(SafeZip.Check(zip));
    }

    /// <summary>
    /// The cases show that parts compare as numbers (10 beats 9), a trailing letter ranks above the
    /// bare version (1.9.0b is newer than 1.9.0), a "v" prefix on either side never counts as
    /// newer, and a missing part is lower only when the extra part is non-zero (1.2.1 beats 1.2,
    /// 1.2.0 does not).
    /// </summary>
    [Theory]
    [InlineData("1.9.0b", "1.9.0", true)]
    [InlineData("1.9.0", "1.9.0b", false)]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.9", "1.10", false)]
    [InlineData("v1.2", "1.2", false)]
    [InlineData("1.2", "v1.2", false)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.9.1", "1.9.0b", true)]
    public void IsNewerComparesDottedVersions(string latest, string installed, bool newer) =>
        Assert.Equal(newer, Net.IsNewer(latest, installed));

    [Fact]
    public void FailurePutsTheOldFileBack()
    {
        var target = Path.Combine(_dir, "app", "winws2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "old");
        var fresh = Path.Combine(_dir, "new", "winws2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(fresh)!);
        File.WriteAllText(fresh, "new");

        // Aside moves the target into the given backup folder, and Place moves the fresh file into
        // its place. Failure then moves the backup back and returns text that begins with the
        // exception's message.
        var swap = new Swap(Path.Combine(_dir, "old"));
        swap.Aside(target);
        swap.Place(fresh, target);
        Assert.Equal("new", File.ReadAllText(target));

        var message = swap.Failure(new IOException("boom"));

        Assert.Equal("old", File.ReadAllText(target));
        Assert.StartsWith("boom", message);
    }
}
