namespace ElteLin.Core;

/// <summary>Проверки системы, которые мешают обходу, и их исправления.</summary>
public static class Diagnostics
{
    /// <summary>Включает метки времени TCP, как это делает service.bat перед запуском.</summary>
    public static void EnableTcpTimestamps()
    {
        var result = Exec.Run("netsh.exe", "interface tcp set global timestamps=enabled", 10000);
        if (!result.Ok) Log.Warn(Lang.F("Метки времени TCP не включены: {0}", result.All.Trim()));
    }
}
