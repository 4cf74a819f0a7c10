namespace ElteLin.Core;

/// <summary>Консольный режим программы.</summary>
public static class Cli
{
    /// <summary>Папка лежит внутри папки программы: только такую удаление пакета стирает целиком.</summary>
    public static bool IsProjectOwned(string dir)
    {
        var relative = Path.GetRelativePath(Paths.Root, Path.GetFullPath(dir));
        return relative != "." && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar) && !Path.IsPathRooted(relative);
    }
}
