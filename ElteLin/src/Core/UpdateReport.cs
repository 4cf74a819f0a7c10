namespace ElteLin.Core;

/// <summary>Итог установки, обновления или удаления. Reboot — замена ждёт перезагрузки; Unchanged — ставить было нечего.</summary>
public sealed record UpdateReport(bool Ok, string Message, string Version = "", bool Reboot = false, bool Unchanged = false);
