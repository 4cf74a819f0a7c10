/*
 * Manages the Windows service named zapret through Exec.Sc and net.exe. Install recreates the
 * service from a strategy's executable and arguments and records the strategy name under the
 * service's registry key. Start and Stop switch it on and off, and Remove deletes it along with
 * every present driver from Bypass.Drivers. Install, Stop and Start refuse without admin rights
 * unless in dry-run mode, and return null on success or the command output as the failure reason.
 */
namespace ElteLin.Core;

/// <summary>
/// Служба zapret: установка, запуск, остановка и снятие вместе с драйверами.
/// </summary>
public static class ZapretService
{
    public const string Name = "zapret";
    private const string Key = @"System\CurrentControlSet\Services\zapret";
    private const string Value = "zapret-discord-youtube";

    public static string State() => Bypass.ServiceState(Name);

    /// <summary>
    /// An empty state string is taken to mean no such service.
    /// </summary>
    public static bool Installed => State() != "";

    /// <summary>Имя применённой стратегии, сохранённое в реестре.</summary>
    public static string InstalledStrategy()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key);
            // A missing key or a non-string value yields an empty name, as does any registry
            // error.
            return k?.GetValue(Value) as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>null — поставили; иначе причина отказа</summary>
    public static string? Install(string strategyName, string exe, string expandedArguments)
    {
        if (!Exec.IsAdmin && !Exec.DryRun)
            return "Служба ставится только с правами администратора.";
        Diagnostics.EnableTcpTimestamps();
        // Stop and delete first so that create does not meet an existing service; the results of
        // these two calls are not checked.
        Exec.Run("net.exe", "stop " + Name, 20000);
        Exec.Sc("delete " + Name, 20000);
        var bin = Package.ForServiceBinPath(exe, expandedArguments);
        var c = Exec.Sc($"create {Name} binPath= \"{bin}\" DisplayName= \"zapret\" start= auto",
                        20000);
        if (!c.Ok) return c.All;
        Exec.Sc($"description {Name} \"Zapret DPI bypass software\"", 20000);
        var s = Exec.Sc("start " + Name, 20000);
        // In dry-run mode the registry is left untouched; a write failure only logs a warning and
        // does not fail the install.
        if (!Exec.DryRun) try
        {
            // имя стратегии хранится в реестре рядом со службой
            using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key);
            k.SetValue(Value, strategyName, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception ex) { Log.Warn(ex.Message); }
        // 1056: служба уже запущена
        return s.Ok || s.All.Contains("1056") ? null : s.All;
    }

    /// <summary>null — остановили; иначе причина отказа</summary>
    public static string? Stop()
    {
        if (!Exec.IsAdmin && !Exec.DryRun)
            return "Службу останавливает только администратор.";
        var s = Exec.Run("net.exe", "stop " + Name, 20000);
        // The driver is released whether or not net stop succeeded.
        Bypass.ReleaseDriver();
        // 3521: служба не запущена
        return s.Ok || s.All.Contains("3521") ? null : s.All;
    }

    /// <summary>null — запустили (или уже запущен); иначе причина отказа</summary>
    public static string? Start()
    {
        if (!Exec.IsAdmin && !Exec.DryRun)
            return "Службу запускает только администратор.";
        var s = Exec.Sc("start " + Name, 20000);
        return s.Ok || s.All.Contains("1056") ? null : s.All;
    }

    /// <summary>zapret winws + все из Bypass.Drivers — остановить и снять</summary>
    public static void Remove()
    {
        if (Installed)
        {
            Exec.Run("net.exe", "stop " + Name, 20000);
            Exec.Sc("delete " + Name, 20000);
            Log.Info(Lang.F("Служба {0} снята", Name));
        }
        Bypass.Stop("winws");
        foreach (var d in Bypass.Drivers)
        {
            // Drivers with an empty state are skipped; delete runs only if the driver still exists
            // after stopping.
            if (Bypass.DriverState(d) == "") continue;
            Exec.Run("net.exe", "stop " + d, 20000);
            if (Bypass.DriverState(d) != "") Exec.Sc("delete " + d, 20000);
            Log.Info(Lang.F("Драйвер {0} снят", d));
        }
    }
}
