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

/// <summary>
/// The stand-ins of stubs/ for one test: the Windows tools first on PATH with a state file of the
/// test's own, and the GitHub stand-in serving a data folder (by default the repo's) on a free port.
/// </summary>
public sealed class Stands : IDisposable
{
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    private readonly Process _github;

    public TempRoot Root { get; } = new();
    public static string Stubs => Path.Combine(TempRoot.Repo, "stubs");
    public string Data { get; }

    public Stands(string? data = null)
    {
        Data = data ?? Path.Combine(Stubs, "github");
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("BRITEREL_STUB_STATE", Path.Combine(Root.Dir, "stub-state.json"));
        var port = FreePort();
        _github = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "github.py")}\" {port} \"{Data}\""))!;
        Environment.SetEnvironmentVariable("BRITEREL_GITHUB", $"http://127.0.0.1:{port}");
        for (var i = 0; i < 100; i++)
            try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port); return; }
            catch { Thread.Sleep(100); }
        throw new InvalidOperationException("the GitHub stand-in did not start");
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A data folder that serves only the given releases of the repo's stand-in data, so a test can add more later.</summary>
    public static string DataWith(string dir, params string[] releases)
    {
        Directory.CreateSymbolicLink(Path.Combine(dir, "raw"), Path.Combine(Stubs, "github", "raw"));
        foreach (var release in releases) AddRelease(dir, release);
        return dir;
    }

    /// <summary>Serves one more release ("owner/repo/tag") of the repo's stand-in data.</summary>
    public static void AddRelease(string dir, string release)
    {
        var link = Path.Combine(dir, "releases", release);
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        Directory.CreateSymbolicLink(link, Path.Combine(Stubs, "github", "releases", release));
    }

    public void Dispose()
    {
        foreach (var engine in new[] { "winws", "winws2", "ciadpi", "ByeDPIManager" }) ElteLin.Core.Bypass.Stop(engine);
        try { _github.Kill(); _github.WaitForExit(); } catch { }
        Environment.SetEnvironmentVariable("BRITEREL_GITHUB", null);
        Environment.SetEnvironmentVariable("BRITEREL_STUB_STATE", null);
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        Root.Dispose();
    }
}
