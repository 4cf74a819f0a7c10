namespace ElteLin.Core;

/// <summary>
/// Консольный режим программы: status, start, stop и update без окна, через те же Actions, что и
/// кнопки окна. Строки журнала идут в консоль.
/// </summary>
public static class Cli
{
    private static readonly string[] Tools = ["zapret", "zapret2", "byedpi"];
    private const string Usage = "usage: ElteLin status | start|stop|update [zapret|zapret2|byedpi]";

    /// <summary>true — аргументы были командой, выйти с code; false — открыть окно.</summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] is not ("status" or "start" or "stop" or "update")) return false;
        var tool = args.Length > 1 ? args[1] : Session.Settings.Section is { } s && Tools.Contains(s) ? s : "zapret";
        if (!Tools.Contains(tool) || args.Length > 2)
        {
            Console.Error.WriteLine(Usage);
            exitCode = 2;
            return true;
        }
        Lang.Set(Session.Settings.LanguageInUse);
        // A failed step is logged as an error, whatever the state the tool is left in.
        var failed = false;
        Log.Line += (time, level, text) =>
        {
            failed |= level == LogLevel.Error;
            Console.WriteLine($"{time:HH:mm:ss}  {text}");
        };
        exitCode = RunAsync(args[0], tool).GetAwaiter().GetResult() && !failed ? 0 : 1;
        return true;
    }

    private static async Task<bool> RunAsync(string command, string tool)
    {
        switch (command)
        {
            case "status":
                await Session.CheckVersionsAsync(false);
                foreach (var id in Tools)
                {
                    var s = Actions.StateOf(id);
                    Console.WriteLine($"{s.Name}: {(s.Installed ? s.Version : Lang.T("не установлен"))}, GitHub: {(s.Latest.Length > 0 ? s.Latest : "?")}, {(s.Running ? Lang.T("работает") : Lang.T("не работает"))}");
                }
                return true;
            case "start":
                await Actions.StartAsync(tool, tool);
                return Actions.StateOf(tool).Running;
            case "stop":
                await Actions.StopEngineAsync(tool);
                return !Actions.StateOf(tool).Running;
            default:
                await Session.CheckVersionsAsync(false);
                await Actions.UpdateAsync(tool);
                return Actions.StateOf(tool).Installed;
        }
    }

    /// <summary>Папка лежит внутри папки программы: только такую удаление пакета стирает целиком.</summary>
    public static bool IsProjectOwned(string dir)
    {
        var relative = Path.GetRelativePath(Paths.Root, Path.GetFullPath(dir));
        return relative != "." && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar) && !Path.IsPathRooted(relative);
    }
}
