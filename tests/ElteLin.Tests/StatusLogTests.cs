/*
 * Checks StatusLog.Select and Format on hand-made entries, and FileTail.Poll on a file that grows
 * and is then rewritten.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

public class StatusLogTests
{
    [Fact]
    public void SelectPicksOneToolsLines()
    {
        // The window starts one minute back, so the entry one minute earlier still falls outside
        // it.
        var since = DateTime.Now.AddMinutes(-1);
        LogEntry[] entries =
        [
            new(since.AddMinutes(-1), LogLevel.Raw, "old", "winws"),
            new(since.AddSeconds(1), LogLevel.Raw, "zapret line", "winws"),
            new(since.AddSeconds(2), LogLevel.Raw, "byedpi line", "ciadpi"),
            new(since.AddSeconds(3), LogLevel.Info, "program line"),
        ];
        Assert.Equal(["zapret line"], StatusLog.Select(entries, "winws", since).Select(e => e.Text));
        // "all" takes the lines of both tools but leaves out the program line, which has no
        // source.
        Assert.Equal(["zapret line", "byedpi line"], StatusLog.Select(entries, "all", since).Select(e => e.Text));
        Assert.EndsWith("ciadpi: byedpi line", StatusLog.Format(entries[2]));
    }

    [Fact]
    public void FileTailReturnsOnlyNewLinesAndStartsOverOnANewFile()
    {
        using var root = new TempRoot();
        var file = Path.Combine(root.Dir, "bdmanager_2026-12-13.log");
        var tail = new FileTail(() => file);
        Assert.Empty(tail.Poll());
        File.WriteAllText(file, "one\ntwo\nthr");
        // The trailing "thr" has no newline yet, so it is held back.
        Assert.Equal(["one", "two"], tail.Poll());
        File.AppendAllText(file, "ee\n");
        // The held part joins the appended "ee\n", giving one line, "three".
        Assert.Equal(["three"], tail.Poll());
        Assert.Empty(tail.Poll());
        File.WriteAllText(file, "new\n");
        // The rewritten file is shorter than what was read, so reading starts over from its
        // beginning.
        Assert.Equal(["new"], tail.Poll());
    }
}
