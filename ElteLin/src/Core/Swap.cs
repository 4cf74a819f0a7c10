namespace ElteLin.Core;

/// <summary>
/// Replaces installed files as one step: old files and folders go into a backup folder, new ones
/// are moved into place, and <see cref="Failure"/> undoes both.
/// </summary>
public sealed class Swap
{
    private readonly string _backupDir;
    private readonly List<(string Path, string Backup)> _aside = [];
    private readonly List<string> _placed = [];

    public Swap(string backupDir) => _backupDir = Path.GetFullPath(backupDir);

    /// <summary>Moves an existing file or folder into the backup folder; a missing path is skipped.</summary>
    public void Aside(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        var backup = Path.Combine(_backupDir, _aside.Count.ToString());
        Directory.CreateDirectory(_backupDir);
        Move(path, backup);
        _aside.Add((path, backup));
    }

    public void Place(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        Move(from, to);
        _placed.Add(to);
    }

    /// <summary>Removes what was placed, moves back what was set aside (last first) and says so after the error.</summary>
    public string Failure(Exception error)
    {
        try
        {
            foreach (var path in Enumerable.Reverse(_placed))
                if (File.Exists(path)) File.Delete(path);
            foreach (var (path, backup) in Enumerable.Reverse(_aside))
                Move(backup, path);
            return Lang.F("{0} Прежняя версия восстановлена.", error.Message);
        }
        catch (Exception e)
        {
            return Lang.F("{0} Прежнюю версию вернуть не удалось ({1}), её копия лежит в {2}", error.Message, e.Message, _backupDir);
        }
    }

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to, true);
    }
}
