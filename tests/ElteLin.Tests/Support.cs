using System.Diagnostics;

// The program reads its folders from the environment, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteLin.Tests;

/// <summary>A program folder of the test's own: BRITEREL_ROOT points at it until disposed.</summary>
public sealed class TempRoot : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("eltelin-").FullName;

    public TempRoot() => Environment.SetEnvironmentVariable("BRITEREL_ROOT", Dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRITEREL_ROOT", null);
        try { Directory.Delete(Dir, true); } catch { }
    }

    /// <summary>The checkout, found upwards from the test binaries.</summary>
    public static string Repo
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "build.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
            return dir;
        }
    }

    /// <summary>Runs a program to its end and gives its exit code and output.</summary>
    public static (int Code, string Output) Run(string exe, string args, string? workDir = null, int timeoutMs = 60000)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? "",
        })!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException(exe + " " + args); }
        return (p.ExitCode, output.Result + error.Result);
    }
}
