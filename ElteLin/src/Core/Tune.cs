using System.Net;
using System.Net.Sockets;

namespace ElteLin.Core;

/// <summary>
/// One variant to try: its title and what its tool runs with — winws arguments of a Zapret
/// strategy (variables unexpanded), a whole zapret2 preset, or ciadpi arguments.
/// </summary>
public sealed record Candidate(string Title, string Args);

/// <summary>The candidates of a tool and the engine that starts them, for the STRATEGIES page.</summary>
public static class Tune
{
    // ciadpi's basic tricks, each alone and in a few common mixes.
    private static readonly (string Name, string Args)[] ByeSets =
    [
        ("split", "-s1"),
        ("disorder", "-d1"),
        ("disorder + split", "-d1 -s1+s"),
        ("fake", "-f-1"),
        ("OOB", "-o1"),
        ("TLS record", "-r1+s"),
        ("disorder + TLS record + split", "-d1 -r1+s -s3+s"),
    ];

    /// <summary>app: "zapret" (the package's strategies), "zapret2" or "byedpi".</summary>
    public static List<Candidate> Candidates(string app, Package package)
    {
        switch (app)
        {
            case "zapret2":
                var preset = Zapret2.ReadPreset();
                return Zapret2Strategies.Tls.Select(d => new Candidate(Zapret2Strategies.Title(d), Zapret2Strategies.WithTls(preset, d))).ToList();
            case "byedpi":
                return ByeSets.Select(s => new Candidate($"{s.Name}: {s.Args}", s.Args)).ToList();
            default:
                var list = new List<Candidate>();
                foreach (var strategy in package.Strategies())
                    // A .bat without a winws.exe line is no strategy to try.
                    try { list.Add(new Candidate(strategy.Name, package.ReadArguments(strategy))); }
                    catch (Exception e) { Log.Warn(e.Message); }
                return list;
        }
    }

    public static ITuneEngine Engine(string app, Package package) => app switch
    {
        "zapret2" => new Zapret2Tune(),
        "byedpi" => new ByeDpiTune(),
        _ => new ZapretTune(package),
    };

    /// <summary>"" while the engine runs; else its last lines since the start, which say why it quit.</summary>
    internal static string Failure(string engine, DateTime since)
    {
        if (Bypass.IsRunning(engine)) return "";
        var said = Log.Recent().Where(e => e.Source == engine && e.Time >= since && e.Level != LogLevel.Info).TakeLast(3).Select(e => e.Text).ToList();
        return said.Count > 0 ? string.Join(" · ", said) : Lang.F("{0} не работает", engine);
    }
}

/// <summary>winws with a strategy's arguments, prepared as Actions.Prepare and RunCoreAsync do for a normal run.</summary>
public sealed class ZapretTune(Package package) : ITuneEngine
{
    private DateTime _started;

    public int SettleMs => 1500;

    public Task<(string Error, IWebProxy? Proxy)> StartAsync(Candidate candidate, CancellationToken cancel) => Task.Run(() =>
    {
        // The service's winws would be the one tested instead.
        if (ZapretService.State() == "RUNNING") return (Lang.T("Работает служба zapret. Остановите или снимите её, чтобы запустить другую конфигурацию."), (IWebProxy?)null);
        if (Actions.Prepare(candidate.Args, out var expanded) is { } blocked) return (blocked, null);
        if (Bypass.IsRunning("winws")) Bypass.Stop("winws");
        Diagnostics.EnableTcpTimestamps();
        _started = DateTime.Now;
        return (Bypass.Start("winws", package.Winws, expanded, package.Bin, candidate.Title) ?? "", null);
    }, cancel);

    public string Failure() => Tune.Failure("winws", _started);

    public void Stop() => Bypass.Stop("winws");
}

/// <summary>winws2 with a preset whose TLS profile carries the candidate's desync.</summary>
public sealed class Zapret2Tune : ITuneEngine
{
    private DateTime _started;

    public int SettleMs => 1500;

    public Task<(string Error, IWebProxy? Proxy)> StartAsync(Candidate candidate, CancellationToken cancel) => Task.Run(() =>
    {
        Bypass.Stop(Zapret2.Engine);
        _started = DateTime.Now;
        return (Lang.T(Zapret2.Start(candidate.Args) ?? ""), (IWebProxy?)null);
    }, cancel);

    public string Failure() => Tune.Failure(Zapret2.Engine, _started);

    public void Stop() => Bypass.Stop(Zapret2.Engine);
}

/// <summary>ciadpi on a spare loopback port; the requests go through it, the system proxy stays as it is.</summary>
public sealed class ByeDpiTune : ITuneEngine
{
    private DateTime _started;

    public int SettleMs => 300;

    public Task<(string Error, IWebProxy? Proxy)> StartAsync(Candidate candidate, CancellationToken cancel) => Task.Run(() =>
    {
        if (!ByeDpi.Installed) return (Lang.T("ByeDPI не установлен."), (IWebProxy?)null);
        // A connected ciadpi would be killed by name anyway; this also gives the system proxy back.
        if (Bypass.IsRunning("ciadpi")) ByeDpi.StopConnection();
        var args = ByeDpi.BuildArguments(candidate.Args, "127.0.0.1", SparePort());
        // A candidate may name its own port.
        var port = int.Parse(ByeDpi.PortValue.Match(args).Groups[1].Value);
        _started = DateTime.Now;
        if (Bypass.Start("ciadpi", ByeDpi.Ciadpi, args, Path.GetDirectoryName(ByeDpi.Ciadpi)!, candidate.Title) is { } error) return (error, null);
        if (ByeDpi.Answers(port)) return ("", new WebProxy($"socks5://127.0.0.1:{port}"));
        Bypass.Stop("ciadpi");
        return (Lang.F("ciadpi.exe не открыл порт {0}.", port), null);
    }, cancel);

    public string Failure() => Tune.Failure("ciadpi", _started);

    public void Stop() => Bypass.Stop("ciadpi");

    private static int SparePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
