/*
 * Runs the built Start.exe launcher under mono in a fresh TempRoot. It checks its self-test exit
 * codes, the folder the app is started in, and the exit code after its message box, which xdotool
 * dismisses inside xvfb-run. It also checks that Settings round-trips through its file and falls
 * back to defaults on a broken one, and that Lang.F translates only the formats it knows.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

public class StartupTests
{
    [Fact]
    public void LauncherSelfTestAndStartFindTheApp()
    {
        using var root = new TempRoot();
        File.Copy(Path.Combine(TempRoot.Repo, "out", "Start.exe"), Path.Combine(root.Dir, "Start.exe"));
        // With no App folder beside the launcher, the self-test exits with 1.
        Assert.Equal(1, TempRoot.Run("mono", "Start.exe --self-test", root.Dir).Code);

        // A stand-in app that notes the folder it was started in.
        var app = Path.Combine(root.Dir, "App", "ElteLin.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, "#!/bin/sh\npwd > \"$(dirname \"$0\")/started.txt\"\n");
        // 0b111_101_101 is octal 755: the owner may read, write and run the file, and others may
        // read and run it.
        File.SetUnixFileMode(app, (UnixFileMode)0b111_101_101);
        Assert.Equal(0, TempRoot.Run("mono", "Start.exe --self-test", root.Dir).Code);

        // The working directory is the temp folder, yet the script must report root.Dir. So the
        // launcher starts the app in its own folder.
        Assert.Equal(0, TempRoot.Run("mono", Path.Combine(root.Dir, "Start.exe"), Path.GetTempPath()).Code);
        var started = Path.Combine(root.Dir, "App", "started.txt");
        // The app may start after the launcher returns, so the test waits up to 50 × 100 ms = 5 s
        // for the file.
        for (var i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal(root.Dir, File.ReadAllText(started).Trim());
    }

    [Fact]
    public void LauncherWithoutTheAppShowsItsMessageAndExitsWith2()
    {
        using var root = new TempRoot();
        File.Copy(Path.Combine(TempRoot.Repo, "out", "Start.exe"), Path.Combine(root.Dir, "Start.exe"));
        // The message box waits for a person: xdotool finds it by its title and presses Enter.
        const string person = "mono Start.exe & pid=$!; for i in $(seq 1 60); do sleep 0.3; w=$(xdotool search --name '^ElteLin$' | head -1); "
            + "[ -n \"$w\" ] && break; done; [ -n \"$w\" ] || exit 9; sleep 1; xdotool windowfocus --sync $w key Return; wait $pid";
        // The script exits 9 if the window never shows within 60 tries of 0.3 s. Otherwise its
        // exit code is the launcher's, which must be 2. The quotes are escaped for sh -c.
        Assert.Equal(2, TempRoot.Run("xvfb-run", $"-a sh -c \"{person.Replace("\"", "\\\"")}\"", root.Dir).Code);
    }

    [Fact]
    public void SettingsSurviveSaveAndLoadAndBrokenFileGivesDefaults()
    {
        using var root = new TempRoot();
        var settings = Settings.Load();
        Assert.True(settings.CheckOnStart);
        Assert.False(settings.StopOnExit);
        settings.ByePort = 2080;
        settings.ListsTargets.Add("byedpi");
        settings.Save();
        var again = Settings.Load();
        Assert.Equal(2080, again.ByePort);
        // The defaults hold "zapret", so the added entry comes second.
        Assert.Equal(["zapret", "byedpi"], again.ListsTargets);

        File.WriteAllText(Settings.File, "{ broken");
        // The unreadable file gives the default port 1080, not the saved 2080.
        Assert.Equal(1080, Settings.Load().ByePort);
    }

    // Pages built by other tests follow Lang.Changed on the UI thread.
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LangTranslatesKnownFormatsAndKeepsOthersRussian()
    {
        try
        {
            Lang.Set("en");
            Assert.Equal("Installed: 1.2", Lang.F("Установлено: {0}", "1.2"));
            // A format with no translation is returned in Russian, with its argument filled in.
            Assert.Equal("Нет перевода: 3", Lang.F("Нет перевода: {0}", 3));
            Lang.Set("ru");
            Assert.Equal("Установлено: 1.2", Lang.F("Установлено: {0}", "1.2"));
        }
        finally { Lang.Set("ru"); }
    }
}
