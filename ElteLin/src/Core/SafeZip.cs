using System.IO.Compression;

namespace ElteLin.Core;

/// <summary>
/// Zip-slip protection: an archive entry may only land inside the folder it is unpacked into.
/// </summary>
public static class SafeZip
{
    /// <summary>Null when every entry stays inside the folder; otherwise why the archive is refused.</summary>
    public static string? Check(ZipArchive zip)
    {
        foreach (var entry in zip.Entries)
            if (Problem(entry.FullName) is { } problem)
                return Lang.F("Архив отклонён: запись «{0}» {1}. Ничего не изменено.", entry.FullName, Lang.T(problem));
        return null;
    }

    /// <summary>
    /// The entry name as a safe relative path with '/' separators (a folder entry keeps its trailing
    /// '/'), or null to reject it. changed: the name had to be normalised.
    /// </summary>
    public static string? Clean(string entryName, out bool changed)
    {
        changed = false;
        if (Problem(entryName) is not null) return null;
        var name = entryName.Replace('\\', '/');
        var kept = new List<string>();
        foreach (var segment in name.Split('/'))
        {
            if (segment is "" or ".") continue;
            // Problem already refused a ".." that leaves the folder, so this one has a parent to drop.
            if (segment == "..") kept.RemoveAt(kept.Count - 1);
            else kept.Add(segment);
        }
        // Пустое имя ("./", "a/..") не указывает ни на какой файл.
        if (kept.Count == 0) return null;
        var clean = string.Join('/', kept) + (name.EndsWith('/') ? "/" : "");
        changed = clean != entryName;
        return clean;
    }

    /// <summary>
    /// Writes the entry to root/relativePath, creating its folders, and on Unix keeps its run bits.
    /// A relative path ending in '/' only creates that folder.
    /// </summary>
    public static void Extract(ZipArchiveEntry entry, string root, string relativePath)
    {
        var full = Path.GetFullPath(root);
        var baseDir = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(full, relativePath));
        // Last guard, whatever the caller passed as the relative path.
        if (!target.StartsWith(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException(Lang.F("Запись «{0}» выходит за папку распаковки.", entry.FullName));

        if (relativePath.EndsWith('/') || relativePath.EndsWith('\\'))
        {
            Directory.CreateDirectory(target);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target, true);

        // Старшие 16 бит — режим файла Unix; из них берутся только биты запуска 0o111.
        var run = (UnixFileMode)((entry.ExternalAttributes >> 16) & 0b001_001_001);
        if (!OperatingSystem.IsWindows() && run != 0)
            File.SetUnixFileMode(target, File.GetUnixFileMode(target) | run);
    }

    /// <summary>Why an entry name would leave the folder, or null when it stays inside.</summary>
    private static string? Problem(string entryName)
    {
        var name = entryName.Replace('\\', '/');
        // "/x", "\\server\x", "C:\x" and "C:x" all point past the folder; so does any other colon
        // (an NTFS stream "a.txt:x").
        if (name.StartsWith('/') || name.Contains(':')) return "задана абсолютным путём";
        var depth = 0;
        foreach (var segment in name.Split('/'))
        {
            if (segment is "" or ".") continue;
            if (segment == "..")
            {
                if (--depth < 0) return "выходит за папку распаковки";
            }
            // Windows cuts trailing dots and spaces, so "..." or ".. " may act like "..".
            else if (segment.TrimEnd('.', ' ').Length == 0) return "выходит за папку распаковки";
            else depth++;
        }
        return null;
    }
}
