using System.Net.Http.Headers;
using System.Text.Json;

namespace ElteLin.Core;

/// <summary>A GitHub release: its version (the tag without a leading "v") and its files.</summary>
public sealed class Release
{
    public string Version { get; init; } = "";
    public IReadOnlyList<ReleaseAsset> Assets { get; init; } = [];
}

/// <summary>One file of a release and where to download it.</summary>
public sealed class ReleaseAsset
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
}

/// <summary>
/// HTTP for GitHub and raw files. With BRITEREL_GITHUB set, every request for a GitHub host goes to
/// that server as $BRITEREL_GITHUB/&lt;host&gt;/&lt;path&gt;.
/// </summary>
public static class Net
{
    private static readonly string[] GitHubHosts =
        ["api.github.com", "github.com", "raw.githubusercontent.com", "objects.githubusercontent.com"];

    private static readonly HttpClient Http = CreateClient();

    /// <summary>The latest release of "owner/name"; null when GitHub gives no usable answer.</summary>
    public static async Task<Release?> LatestAsync(string repo, CancellationToken cancel = default)
    {
        try
        {
            var text = await GetTextAsync($"https://api.github.com/repos/{repo}/releases/latest", 30, cancel);
            using var json = JsonDocument.Parse(text);
            var root = json.RootElement;
            var tag = root.GetProperty("tag_name").GetString() ?? "";
            var assets = root.GetProperty("assets").EnumerateArray()
                .Select(a => new ReleaseAsset { Name = a.GetProperty("name").GetString() ?? "", Url = a.GetProperty("browser_download_url").GetString() ?? "" })
                .ToList();
            return new Release { Version = TrimV(tag.Trim()), Assets = assets };
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Warn(Lang.F("GitHub {0}: последний выпуск не получен — {1}", repo, e.Message));
            return null;
        }
    }

    /// <summary>Streams url into file with progress(done, total), total -1 when unknown; a broken download leaves no file.</summary>
    public static async Task DownloadAsync(string url, string file, Action<long, long> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        try
        {
            using var response = await Http.GetAsync(Map(url), HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1;
            await using var body = await response.Content.ReadAsStreamAsync(cancel);
            await using var output = File.Create(file);
            var buffer = new byte[1 << 16];
            long done = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, cancel)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                progress(done += read, total);
            }
        }
        catch
        {
            try { File.Delete(file); } catch { }
            throw;
        }
    }

    /// <summary>The body of url as text; throws on a failed answer or after timeoutSeconds.</summary>
    public static async Task<string> GetTextAsync(string url, int timeoutSeconds, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var response = await Http.GetAsync(Map(url), timeout.Token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException e) when (!cancel.IsCancellationRequested)
        {
            throw new TimeoutException(Lang.F("{0}: нет ответа за {1} с", new Uri(url).Host, timeoutSeconds), e);
        }
    }

    /// <summary>
    /// Whether latest is a later version than installed. Dotted parts compare as numbers, a letter
    /// tail after the number counts as later ("1.9.0b" &gt; "1.9.0"), a leading "v" is ignored.
    /// </summary>
    public static bool IsNewer(string latest, string installed)
    {
        var a = Parts(latest);
        var b = Parts(installed);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // A missing part is zero: "1.2" and "1.2.0" are the same.
            var (numberA, tailA) = i < a.Length ? a[i] : (0, "");
            var (numberB, tailB) = i < b.Length ? b[i] : (0, "");
            var order = numberA != numberB ? numberA.CompareTo(numberB) : string.Compare(tailA, tailB, StringComparison.OrdinalIgnoreCase);
            if (order != 0) return order > 0;
        }
        return false;
    }

    private static (long Number, string Tail)[] Parts(string version) =>
        TrimV(version.Trim()).Split('.').Select(part =>
        {
            var digits = part.TakeWhile(char.IsAsciiDigit).Count();
            return (digits > 0 ? long.Parse(part[..digits]) : 0, part[digits..]);
        }).ToArray();

    private static string TrimV(string tag) =>
        tag.Length > 1 && tag[0] is 'v' or 'V' && char.IsAsciiDigit(tag[1]) ? tag[1..] : tag;

    /// <summary>A GitHub address as the stand-in's, read from BRITEREL_GITHUB at each request.</summary>
    private static string Map(string url)
    {
        var stand = Environment.GetEnvironmentVariable("BRITEREL_GITHUB");
        var uri = new Uri(url);
        return string.IsNullOrEmpty(stand) || !GitHubHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)
            ? url : stand.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // GitHub answers 403 to a request without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ElteLin", "1.0"));
        return client;
    }
}
