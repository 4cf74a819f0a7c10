namespace ElteLin.Core;

/// <summary>Папки программы. BRITEREL_ROOT задаёт корень; иначе это папка, где лежат App\ и Start.exe.</summary>
public static class Paths
{
    public static string Root => Environment.GetEnvironmentVariable("BRITEREL_ROOT") is { Length: > 0 } root
        ? Path.GetFullPath(root)
        : Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;

    public static string State => Path.Combine(Root, "._runtime");
    public static string Logs => Path.Combine(State, "logs");
    public static string Downloads => Path.Combine(State, "downloads");
    public static string Config => Path.Combine(Root, "config");

    public static string Tools(string name) => Path.Combine(Root, "Tools", name);

    /// <summary>Папка пакета Zapret: своя из настроек или Zapret рядом с программой.</summary>
    public static string Zapret(Settings settings) =>
        settings.Zapret.Length > 0 ? Path.GetFullPath(settings.Zapret, Root) : Path.Combine(Root, "Zapret");
}
