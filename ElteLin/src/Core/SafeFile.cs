/*
 * Writes the text to a temporary file beside the target, then moves it over the target; the
 * temporary file is removed if either step fails.
 */
namespace ElteLin.Core;

/// <summary>Запись через временный файл: оборванная запись не оставляет файл наполовину пустым.</summary>
public static class SafeFile
{
    public static void WriteAllText(string path, string text)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // Same folder as the target, with a random 8-character part so concurrent writes to one
        // path get different temporary names.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
        }
        finally
        {
            // Only a failed write or move leaves the temporary file behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
