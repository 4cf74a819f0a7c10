/*
 * Tests the ConfigLibrary saved-config store and the ConfigText formatting. It covers merging
 * equal arguments, evicting the least recently used entry at 200, refusing new entries when all
 * are pinned, searching, pretty and flat argument text, and reloading from disk. Each test works
 * inside its own TempRoot.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

public sealed class ConfigLibraryTests
{
    private static ConfigUnit Unit(string args, string title = "", string source = "") => new() { Args = args, Title = title, Source = source };

    [Fact]
    public void AddMergesEvictsTheLeastRecentlyUsedAndRefusesWhenAllArePinned()
    {
        using var root = new TempRoot();
        var lib = ConfigLibrary.Load();
        var changes = 0;
        lib.Changed += () => changes++;

        Assert.Equal(AddResult.Added, lib.Add(Unit("--wf-tcp=443 --new --wf-udp=443", "первая")));
        var first = lib.Items.Single();
        lib.SetPinned(first.Id, true);
        // Те же параметры, разложенные по строкам, — та же запись: закрепление остаётся, название берётся новое.
        Assert.Equal(AddResult.Updated, lib.Add(Unit("--wf-tcp=443 --new\n  --wf-udp=443", "переименована")));
        // An empty title doesn't overwrite the stored one, as the assertion below shows.
        Assert.Equal(AddResult.Updated, lib.Add(Unit("--wf-tcp=443 --new --wf-udp=443")));
        Assert.Equal(new[] { (first.Id, "переименована", true) }, lib.Items.Select(i => (i.Id, i.Title, i.Pinned)));

        // Fills the library to 200 entries, the pinned first one and 199 others, which is where
        // eviction starts.
        for (var i = 1; i < 200; i++) Assert.Equal(AddResult.Added, lib.Add(Unit("--n " + i)));
        lib.Touch(lib.Items.Single(i => i.Args == "--n 1").Id);
        // The pinned entry can't be evicted and --n 1 has just been touched, so adding --x evicts
        // --n 2, the least recently used.
        Assert.Equal(AddResult.Added, lib.Add(Unit("--x")));
        Assert.Equal(200, lib.Items.Count);
        Assert.DoesNotContain(lib.Items, i => i.Args == "--n 2");
        Assert.Contains(lib.Items, i => i.Args == "--n 1");
        Assert.Equal(1, lib.Pinned);

        foreach (var unit in lib.Items) lib.SetPinned(unit.Id, true);
        // With all 200 pinned nothing can be evicted, so the add is refused and the count stays
        // the same.
        Assert.Equal(AddResult.Full, lib.Add(Unit("--y")));
        Assert.Equal(200, lib.Pinned);
        lib.SetPinned(lib.Items.Single(i => i.Args == "--x").Id, false);
        Assert.Equal(1, lib.RemoveUnpinned());
        Assert.Equal(199, lib.Items.Count);
        // Every add, pin, touch and removal above raises Changed: about 200 adds and 200 pins, so
        // more than 400.
        Assert.True(changes > 400);
    }

    [Fact]
    public void ViewSearchesTitlesSourcesAndArgumentsPinnedFirstThenRecent()
    {
        using var root = new TempRoot();
        var lib = ConfigLibrary.Load();
        lib.Add(Unit("--dpi-desync=fake", "старая", "general (ALT)"));
        lib.Add(Unit("--dpi-desync=split2", "YouTube"));
        lib.Add(Unit("--dpi-desync=fake,split2", "свежая"));
        lib.SetPinned(lib.Items.Single(i => i.Title == "старая").Id, true);

        // A blank query lists everything, pinned first, then newest first.
        Assert.Equal(new[] { "старая", "свежая", "YouTube" }, lib.View(" ").Select(i => i.Title));
        // Case is ignored and the arguments are searched too; alt matches the source general
        // (ALT), and youtube matches a title.
        Assert.Equal(new[] { "старая", "свежая" }, lib.View("FAKE").Select(i => i.Title));
        Assert.Equal(new[] { "старая" }, lib.View("alt").Select(i => i.Title));
        Assert.Equal(new[] { "YouTube" }, lib.View("youtube").Select(i => i.Title));
        Assert.Empty(lib.View("нет такого"));
    }

    [Fact]
    public void PrettyPutsProfilesOnLinesAndFlatJoinsThemBack()
    {
        const string args = "--wf-tcp=80,443 --filter-tcp=443 --hostlist=\"%LISTS%my  list.txt\" --new --filter-udp=443 --dpi-desync=fake";
        var pretty = ConfigText.Pretty(args);
        // Only --new starts a new line. The double space inside the quoted path is kept.
        Assert.Equal("--wf-tcp=80,443 --filter-tcp=443 --hostlist=\"%LISTS%my  list.txt\" --new\n--filter-udp=443 --dpi-desync=fake", pretty);
        Assert.Equal(args, ConfigText.Flat(pretty));
        // Flat collapses tabs, line breaks and repeated spaces outside quotes and trims the ends.
        Assert.Equal("--a \"x  y\" --b", ConfigText.Flat("  --a\t\"x  y\"\r\n\r\n   --b \n"));
        Assert.Equal(ConfigLibrary.Key(Unit(args)), ConfigLibrary.Key(Unit(pretty)));
        // The key covers the DNS setting as well, so the same arguments with another DNS are a
        // different entry.
        Assert.NotEqual(ConfigLibrary.Key(Unit(args)), ConfigLibrary.Key(new ConfigUnit { Args = args, Dns = "cloudflare" }));
    }

    [Fact]
    public void LoadReadsBackChangesAndStartsEmptyFromABrokenFile()
    {
        using var root = new TempRoot();
        var lib = ConfigLibrary.Load();
        lib.Add(new ConfigUnit { Args = "--a", Title = "a", Dns = "custom:1.1.1.1", Tested = DateTime.Now, Ok = 3, Total = 4, AvgMs = 120 });
        lib.Add(Unit("--b", "b"));
        var a = lib.Items.Single(i => i.Title == "a");
        lib.SetPinned(a.Id, true);
        lib.Rename(a.Id, "A");
        lib.Remove(lib.Items.Single(i => i.Title == "b").Id);

        var again = ConfigLibrary.Load().Items.Single();
        Assert.Equal((a.Id, "A", "--a", "custom:1.1.1.1", true, 3, 4, 120), (again.Id, again.Title, again.Args, again.Dns, again.Pinned, again.Ok, again.Total, again.AvgMs));
        Assert.NotNull(again.Tested);

        // A broken configs.json loads as an empty library instead of throwing.
        File.WriteAllText(Path.Combine(Paths.Config, "configs.json"), "{ не json");
        Assert.Empty(ConfigLibrary.Load().Items);
    }
}
