using System.Diagnostics;

namespace ElteLin.Core;

/// <summary>Итог системной команды: Ok — код выхода 0; All — её вывод целиком (stdout и stderr).</summary>
public sealed record ExecResult(bool Ok, int Code, string All);

/// <summary>Системные команды Windows (sc, net, netsh, reg, powershell) и открытие файлов и ссылок.</summary>
public static class Exec
{
    public static bool IsAdmin => Environment.IsPrivilegedProcess;

    /// <summary>BRITEREL_DRY_RUN=1: команды только пишутся в журнал, система не меняется.</summary>
    public static bool DryRun => Environment.GetEnvironmentVariable("BRITEREL_DRY_RUN") == "1";

    public static ExecResult Sc(string args, int timeoutMs) => Run("sc.exe", args, timeoutMs);

    public static ExecResult Run(string exe, string args, int timeoutMs)
    {
        if (DryRun)
        {
            Log.Info("dry-run: " + exe + " " + args);
            return new ExecResult(true, 0, "");
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            })!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return new ExecResult(false, -1, Lang.F("{0}: нет ответа за {1} с", exe, timeoutMs / 1000));
            }
            p.WaitForExit();
            return new ExecResult(p.ExitCode == 0, p.ExitCode, output.Result + error.Result);
        }
        catch (Exception e)
        {
            return new ExecResult(false, -1, exe + ": " + e.Message);
        }
    }

    /// <summary>Открывает файл, папку или ссылку программой, что назначена в системе.</summary>
    public static void Open(string pathOrUrl) => Shell(pathOrUrl, null);

    /// <summary>Открывает текстовый файл в Блокноте.</summary>
    public static void OpenText(string file) => Shell("notepad.exe", file);

    private static void Shell(string file, string? args)
    {
        try
        {
            var info = new ProcessStartInfo(file) { UseShellExecute = args is null };
            if (args is not null) info.ArgumentList.Add(args);
            Process.Start(info)?.Dispose();
        }
        catch (Exception e)
        {
            Log.Warn(Lang.F("Не открылось: {0} — {1}", args ?? file, e.Message));
        }
    }
}
