using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>
/// Системный прокси Windows: значения ProxyEnable, ProxyServer и ProxyOverride в Internet Settings,
/// через reg.exe. Перед тем как направить прокси на ciadpi, прежние значения сохраняются в копию.
/// </summary>
public static class SystemProxy
{
    private const string Key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly Regex ValueLine = new(@"^\s+(\w+)\s+(REG_\w+)\s*(.*)$", RegexOptions.Multiline);

    /// <summary>Прежние значения (null — значения не было) и то, что поставили мы.</summary>
    private sealed record Backup(string? Enable, string? Server, string? Override, string Ours);

    private static string BackupFile => Path.Combine(Paths.State, "proxy-backup.json");

    /// <summary>Есть наша копия прежних настроек, то есть прокси направляли мы.</summary>
    public static bool HasBackup => File.Exists(BackupFile);

    /// <summary>Направляет системный прокси на server ("socks=127.0.0.1:1080"); null — готово, иначе причина.</summary>
    internal static string? Point(string server)
    {
        var backup = HasBackup ? ReadBackup() : null;
        backup = backup is null ? new Backup(Read("ProxyEnable"), Read("ProxyServer"), Read("ProxyOverride"), server) : backup with { Ours = server };
        SafeFile.WriteAllText(BackupFile, JsonSerializer.Serialize(backup));
        return Write("ProxyEnable", "REG_DWORD", "1") ?? Write("ProxyServer", "REG_SZ", server) ?? Write("ProxyOverride", "REG_SZ", "<local>");
    }

    /// <summary>Возвращает прежние настройки, если прокси всё ещё наш; если его сменила другая программа, не трогает.</summary>
    internal static void Restore()
    {
        if (ReadBackup() is not { } backup) return;
        if (Read("ProxyServer") == backup.Ours && Read("ProxyEnable") == "0x1")
        {
            Put("ProxyEnable", "REG_DWORD", backup.Enable);
            Put("ProxyServer", "REG_SZ", backup.Server);
            Put("ProxyOverride", "REG_SZ", backup.Override);
            Log.Info(Lang.T("Системный прокси возвращён, как был"));
        }
        else Log.Info(Lang.T("Системный прокси сменила другая программа: оставляю его как есть"));
        File.Delete(BackupFile);
    }

    private static Backup? ReadBackup()
    {
        try { return JsonSerializer.Deserialize<Backup>(File.ReadAllText(BackupFile)); }
        catch { return null; }
    }

    /// <summary>Значение, как его печатает reg query ("0x1", "socks=…"); null — его нет.</summary>
    internal static string? Read(string name)
    {
        var result = Exec.Run("reg.exe", $"query \"{Key}\" /v {name}", 10000);
        var line = ValueLine.Match(result.All);
        return result.Ok && line.Success ? line.Groups[3].Value.Trim() : null;
    }

    private static string? Write(string name, string type, string data)
    {
        if (type == "REG_DWORD" && data.StartsWith("0x")) data = Convert.ToInt32(data, 16).ToString();
        var result = Exec.Run("reg.exe", $"add \"{Key}\" /v {name} /t {type} /d \"{data}\" /f", 10000);
        return result.Ok ? null : Lang.F("Системный прокси не изменён: {0}", result.All.Trim());
    }

    private static void Put(string name, string type, string? data)
    {
        var error = data is null ? Exec.Run("reg.exe", $"delete \"{Key}\" /v {name} /f", 10000) is { Ok: false } r ? r.All : null
            : Write(name, type, data);
        if (error is not null) Log.Warn(error.Trim());
    }
}
