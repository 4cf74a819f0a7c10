using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Media.Fonts;

namespace ElteLin;

internal class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Консольный режим: управление движком без GUI.
        if (Core.Cli.TryRun(args, out var code)) return code;

        // --shots DIR и --pixel-audit DIR — разработческие прогоны.
        for (int i = 0; i < args.Length - 1; i++)
        {
            // The loop stops one short of the end, so a flag given as the last argument with no
            // value is ignored.
            if (args[i] == "--shots") DevShots.Dir = args[i + 1];
            if (args[i] == "--pixel-audit") DevAudit.Dir = args[i + 1];
        }

        // Без прав администратора программа перезапускается с их запросом один раз.
        if (RelaunchElevated(args)) return 0;
        // Второй экземпляр только показывает окно первого и выходит.
        if (DevShots.Dir == null && DevAudit.Dir == null && !SingleInstance.Claim()) return 0;

        // The single-instance claim happens only after elevation, so the mutex is held by the
        // elevated copy and not by the one about to exit.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Повторный запуск с запросом прав. Возвращает true, если текущий процесс
    /// должен выйти.
    /// </summary>
    static bool RelaunchElevated(string[] args)
    {
        // Off Windows, or already running as administrator, startup continues in this process.
        if (!OperatingSystem.IsWindows() || Core.Exec.IsAdmin) return false;
        // Разработческие прогоны снимают окно без пользователя.
        if (DevShots.Dir != null || DevAudit.Dir != null) return false;
        // Повышение можно отключить переменной окружения.
        if (Environment.GetEnvironmentVariable("BRITEREL_NO_ELEVATE") == "1") return false;
        string? self = Environment.ProcessPath;
        // Without a known executable path there is nothing to relaunch, so the program runs
        // without elevation.
        if (self == null) return false;
        try
        {
            var info = new ProcessStartInfo(self) { UseShellExecute = true, Verb = "runas",
                WorkingDirectory = Environment.CurrentDirectory };
            // Пустой аргумент или аргумент с пробелом либо кавычкой берётся в кавычки.
            info.Arguments = string.Join(" ", args.Select(a => a.Length > 0
                && a.All(c => !char.IsWhiteSpace(c) && c != '"')
                ? a : "\"" + a.Replace("\"", "\\\"") + "\""));
            // The started process handle is disposed at once; returning true makes this unelevated
            // copy exit and leaves the elevated one running.
            using (Process.Start(info))
                return true;
        }
        // Отказ в запросе прав — это ответ пользователя, а не поломка.
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // This copy still exits, so refusing the prompt never leaves an unelevated window
            // open.
            return true;
        }
        catch
        {
            // Any other launch failure falls back to running this copy without administrator
            // rights.
            return false;
        }
    }

    /// <summary>Построитель приложения — его же читает UI-превью в дизайнере.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Интерфейсный шрифт (Inter) шрифт-пакетом встроен в сборку.
            .WithInterFont()
            // Моноширинный — JetBrains Mono: встроен в сборку под семейством "fonts:JetBrainsMono".
            .ConfigureFonts(f => f.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"), new Uri("avares://ElteLin/Assets/Fonts/JetBrainsMono"))))
            // Всплывающие элементы рисуются наложением внутри окна.
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .With(new X11PlatformOptions { OverlayPopups = true })
            .LogToTrace();
    }
}
