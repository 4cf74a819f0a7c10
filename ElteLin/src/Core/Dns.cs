using System.Buffers.Binary;
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ElteLin.Core;

/// <summary>A DNS provider: its IPv4 and IPv6 servers and the DoH address (null = none) Windows can encrypt queries to.</summary>
public sealed record DnsProvider(string Id, string Title, string Hint, string[] V4, string[] V6, string? DohTemplate);

/// <summary>Итог смены DNS: Error — причина ("" при успехе), Warning — сделано, но не всё.</summary>
public sealed record DnsChange(bool Ok, string Error = "", string? Warning = null);

/// <summary>A connected adapter: the DNS servers in effect and those set by hand ("a, b"; "" = automatic).</summary>
public sealed record AdapterDns(string Alias, IReadOnlyCollection<string> Servers, string Static);

/// <summary>
/// Системный DNS: провайдеры DoH и свой DNS, проверка серверов настоящим вопросом, смена DNS на адаптерах с
/// выходом в интернет через powershell.exe и возврат к тому, что было до первой смены.
/// </summary>
public static class Dns
{
    /// <summary>Parsed custom text: Provider null and Error the reason when it cannot be used.</summary>
    public sealed record CustomResult(DnsProvider? Provider, string Normal, string? Error);

    /// <summary>One probed target; Optional rows do not decide whether the provider works.</summary>
    public sealed record ProbeRow(bool Ok, string Target, string Detail, bool Optional);

    private const string CustomPrefix = "custom:";
    private const string ProbeName = "example.com";
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static string BackupFile => Path.Combine(Paths.State, "dns-backup.json");

    /// <summary>The connected adapters with a default route: their servers and the hand-set ones from the registry (NameServer).</summary>
    private const string ReadScript = """
        $up = @(Get-NetRoute -DestinationPrefix '0.0.0.0/0','::/0' -ErrorAction SilentlyContinue).InterfaceIndex
        Get-NetAdapter | Where-Object { $_.Status -eq 'Up' -and $up -contains $_.ifIndex } | ForEach-Object {
          $guid = $_.InterfaceGuid
          [pscustomobject]@{
            Alias = $_.Name
            Servers = @((Get-DnsClientServerAddress -InterfaceIndex $_.ifIndex).ServerAddresses)
            Static = @('Tcpip', 'Tcpip6' | ForEach-Object { (Get-ItemProperty "HKLM:\SYSTEM\CurrentControlSet\Services\$_\Parameters\Interfaces\$guid" -ErrorAction SilentlyContinue).NameServer } | Where-Object { $_ }) -join ','
          }
        } | ConvertTo-Json -Compress
        """;

    public static IReadOnlyList<DnsProvider> Providers { get; } =
    [
        new("cloudflare", "Cloudflare", "Быстрый почти везде, ничего не фильтрует.",
            ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"], "https://cloudflare-dns.com/dns-query"),
        new("google", "Google", "Надёжный и быстрый, ничего не фильтрует.",
            ["8.8.8.8", "8.8.4.4"], ["2001:4860:4860::8888", "2001:4860:4860::8844"], "https://dns.google/dns-query"),
        new("quad9", "Quad9", "Не отвечает на адреса вредоносных сайтов; журналы запросов не ведёт.",
            ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"], "https://dns.quad9.net/dns-query"),
        new("adguard", "AdGuard", "Отсекает рекламу и трекеры ещё на DNS.",
            ["94.140.14.14", "94.140.15.15"], ["2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"], "https://dns.adguard-dns.com/dns-query"),
        new("opendns", "OpenDNS", "DNS от Cisco, давний и устойчивый.",
            ["208.67.222.222", "208.67.220.220"], ["2620:119:35::35", "2620:119:53::53"], "https://doh.opendns.com/dns-query"),
        new("mullvad", "Mullvad", "DNS шведского VPN-сервиса, без журналов; по одному серверу IPv4 и IPv6.",
            ["194.242.2.2"], ["2a07:e340::2"], "https://dns.mullvad.net/dns-query"),
    ];

    /// <summary>Программа меняла DNS и помнит, что было до этого.</summary>
    public static bool HasBackup => File.Exists(BackupFile);

    public static bool IsCustom(string dns) => dns.StartsWith(CustomPrefix, StringComparison.Ordinal);

    public static string CustomId(string normal) => CustomPrefix + normal;

    /// <summary>A provider's title; for custom DNS "СВОЙ: " and its servers; an unknown id as it is.</summary>
    public static string TitleOf(string id)
    {
        if (Providers.FirstOrDefault(p => p.Id == id) is { } provider) return provider.Title;
        if (!IsCustom(id)) return id;
        var words = id[CustomPrefix.Length..].Split(", ");
        return Lang.F("СВОЙ: {0}", string.Join(", ", words.Where(w => !w.Contains("://"))))
            + (words.Any(w => w.Contains("://")) ? " + DoH" : "");
    }

    /// <summary>
    /// IPv4/IPv6 addresses and at most one https:// DoH address, separated by spaces or commas. A lone DoH address
    /// gets its servers from its host name's addresses, so Normal always lists servers and needs no lookup later.
    /// </summary>
    public static CustomResult ParseCustom(string text)
    {
        var v4 = new List<string>();
        var v6 = new List<string>();
        string? doh = null;
        foreach (var word in text.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Contains("://"))
            {
                // Windows encrypts DNS only over HTTPS: DoT, DoQ and DNS stamps it does not take.
                if (!word.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return Refuse(text, Lang.F("{0} Windows не понимает: подходят только IP-адреса и адрес DoH https://…",
                        word[..(word.IndexOf("://", StringComparison.Ordinal) + 3)]));
                if (doh is not null) return Refuse(text, Lang.T("Адрес DoH можно указать только один."));
                if (!Uri.TryCreate(word, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
                    return Refuse(text, Lang.F("Адрес DoH записан неверно: {0}", word));
                doh = uri.AbsoluteUri;
            }
            // IPAddress also takes "1.2" or "7" as IPv4; a server is written with all four parts.
            else if (IPAddress.TryParse(word, out var ip) && (ip.AddressFamily == AddressFamily.InterNetworkV6 || word.Count(c => c == '.') == 3))
                (ip.AddressFamily == AddressFamily.InterNetwork ? v4 : v6).Add(ip.ToString());
            else
                return Refuse(text, Lang.F("Не понимаю «{0}»: нужны IP-адреса серверов и, если нужно, адрес DoH https://…", word));
        }
        if (v4.Count + v6.Count == 0)
        {
            if (doh is null) return Refuse(text, Lang.T("Свой DNS не задан."));
            var host = new Uri(doh).Host;
            try
            {
                foreach (var ip in System.Net.Dns.GetHostAddresses(host))
                    (ip.AddressFamily == AddressFamily.InterNetwork ? v4 : v6).Add(ip.ToString());
            }
            catch (SocketException e)
            {
                return Refuse(text, Lang.F("Не удалось узнать адреса {0}: {1}", host, e.Message));
            }
            if (v4.Count + v6.Count == 0) return Refuse(text, Lang.F("Не удалось узнать адреса {0}", host));
        }
        string[] four = [.. v4.Distinct()], six = [.. v6.Distinct()];
        var normal = string.Join(", ", four.Concat(six).Append(doh).OfType<string>());
        var id = CustomId(normal);
        return new CustomResult(new DnsProvider(id, TitleOf(id), Lang.T("Ваши серверы"), four, six, doh), normal, null);
    }

    private static CustomResult Refuse(string text, string error) => new(null, text.Trim(), error);

    /// <summary>The connected adapters that reach the internet; empty when there are none or PowerShell failed.</summary>
    public static Task<List<AdapterDns>> ReadAsync() => Task.Run(() =>
    {
        var result = PowerShell(ReadScript);
        var text = result.All.Trim();
        if (!result.Ok) { Log.Warn(Lang.F("Адаптеры не прочитаны: {0}", text)); return []; }
        if (text.Length == 0) return [];
        try
        {
            using var json = JsonDocument.Parse(text);
            // ConvertTo-Json gives one object, not an array, for a single adapter.
            var items = json.RootElement.ValueKind == JsonValueKind.Array ? [.. json.RootElement.EnumerateArray()] : new[] { json.RootElement };
            return items.Select(a => new AdapterDns(a.GetProperty("Alias").GetString() ?? "",
                Strings(a.GetProperty("Servers")), string.Join(", ", Servers(a.GetProperty("Static").GetString() ?? "")))).ToList();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Warn(Lang.F("Адаптеры не прочитаны: {0}", e.Message));
            return new List<AdapterDns>();
        }
    });

    /// <summary>
    /// Puts the provider's (id) or the custom (CustomId) servers on every connected adapter and registers its DoH
    /// address. Adapters met for the first time are backed up first, so a restore returns what the user had.
    /// </summary>
    public static async Task<DnsChange> ApplyAsync(string id)
    {
        var provider = Providers.FirstOrDefault(p => p.Id == id);
        if (provider is null && IsCustom(id))
        {
            var custom = await Task.Run(() => ParseCustom(id[CustomPrefix.Length..]));
            if (custom.Provider is null) return new DnsChange(false, custom.Error ?? "");
            provider = custom.Provider;
        }
        if (provider is null) return new DnsChange(false, Lang.F("Неизвестный DNS: {0}", id));
        var adapters = await ReadAsync();
        if (adapters.Count == 0)
            return new DnsChange(false, Lang.T("Подключённых адаптеров с выходом в интернет не найдено (или Windows PowerShell не ответил)."));
        var backup = ReadBackup();
        var fresh = adapters.Where(a => backup.All(b => b.Alias != a.Alias)).ToList();
        if (fresh.Count > 0) SafeFile.WriteAllText(BackupFile, JsonSerializer.Serialize(backup.Concat(fresh)));

        var servers = string.Join(",", provider.V4.Concat(provider.V6).Select(Quote));
        var set = await Task.Run(() => PowerShell(string.Join("\n", adapters.Select(a =>
            $"Set-DnsClientServerAddress -InterfaceAlias {Quote(a.Alias)} -ServerAddresses {servers}"))));
        if (!set.Ok) return new DnsChange(false, Lang.F("DNS не изменён: {0}", set.All.Trim()));
        Log.Info(Lang.F("DNS {0} поставлен на адаптерах: {1}", provider.Title, string.Join(", ", adapters.Select(a => a.Alias))));
        if (provider.DohTemplate is not { } template) return new DnsChange(true);

        // Windows 10 has no DoH commands. No fallback to plain DNS: otherwise a provider that blocks DoH gets the
        // queries in the clear again and can answer them in the server's name.
        var doh = await Task.Run(() => PowerShell($$"""
            if (-not (Get-Command Add-DnsClientDohServerAddress -ErrorAction SilentlyContinue)) { 'no-doh'; exit }
            $doh = @{ DohTemplate = {{Quote(template)}}; AllowFallbackToUdp = $false; AutoUpgrade = $true }
            foreach ($s in {{servers}}) { if (Get-DnsClientDohServerAddress -ServerAddress $s -ErrorAction SilentlyContinue) { Set-DnsClientDohServerAddress -ServerAddress $s @doh } else { Add-DnsClientDohServerAddress -ServerAddress $s @doh } }
            """));
        if (!doh.Ok) return new DnsChange(true, "", Lang.F("Серверы DNS поставлены, но шифрование (DoH) не включилось: {0}", doh.All.Trim()));
        if (doh.All.Contains("no-doh"))
            return new DnsChange(true, "", Lang.T("Серверы DNS поставлены без шифрования: эта Windows не умеет DoH (он есть в Windows 11)."));
        Log.Info(Lang.F("Шифрование DNS (DoH) включено: {0}", new Uri(template).Host));
        return new DnsChange(true);
    }

    /// <summary>Returns every backed-up adapter to its servers: hand-set ones come back, automatic ones become automatic.</summary>
    public static async Task<DnsChange> RestoreAsync()
    {
        var backup = ReadBackup();
        if (backup.Count == 0) return new DnsChange(false, Lang.T("Прежних настроек DNS нет: программа DNS не меняла."));
        var script = string.Join("\n", backup.Select(a =>
            $"Set-DnsClientServerAddress -InterfaceAlias {Quote(a.Alias)} -ResetServerAddresses" + (a.Static.Length == 0 ? "" :
            $"\nSet-DnsClientServerAddress -InterfaceAlias {Quote(a.Alias)} -ServerAddresses {string.Join(",", Servers(a.Static).Select(Quote))}")));
        var result = await Task.Run(() => PowerShell(script));
        if (!result.Ok) return new DnsChange(false, Lang.F("DNS не возвращён: {0}", result.All.Trim()));
        File.Delete(BackupFile);
        Log.Info(Lang.F("DNS возвращён на адаптерах: {0}", string.Join(", ", backup.Select(a => a.Alias))));
        return new DnsChange(true);
    }

    /// <summary>
    /// Asks each server a real A question over UDP 53 and, with a DoH address, the same over HTTPS (RFC 8484 GET).
    /// With DoH the plain rows are optional: a router or the provider may answer port 53 in the server's name.
    /// </summary>
    public static async Task<List<ProbeRow>> ProbeAsync(DnsProvider provider, CancellationToken cancel)
    {
        var plain = provider.V4.Concat(provider.V6).Select(s => ProbeUdpAsync(s, provider.DohTemplate is not null, cancel));
        var rows = await Task.WhenAll(provider.DohTemplate is { } template ? plain.Append(ProbeDohAsync(template, cancel)) : plain);
        return [.. rows];
    }

    private static async Task<ProbeRow> ProbeUdpAsync(string server, bool optional, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var watch = Stopwatch.StartNew();
        try
        {
            var address = IPAddress.Parse(server);
            using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            await socket.ConnectAsync(new IPEndPoint(address, 53), timeout.Token);
            var id = (ushort)Random.Shared.Next(1, 0x10000);
            await socket.SendAsync(Query(id), timeout.Token);
            var buffer = new byte[4096];
            var length = await socket.ReceiveAsync(buffer, timeout.Token);
            return Answer(server, buffer.AsSpan(0, length), id, watch.ElapsedMilliseconds, optional);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new ProbeRow(false, server, Lang.F("нет ответа за {0} с", 2), optional);
        }
        catch (SocketException e)
        {
            return new ProbeRow(false, server, Lang.F("ошибка сети: {0}", e.Message), optional);
        }
    }

    private static async Task<ProbeRow> ProbeDohAsync(string template, CancellationToken cancel)
    {
        var host = new Uri(template).Host;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        var watch = Stopwatch.StartNew();
        try
        {
            // RFC 8484 asks for id 0, so that caches along the way can share the answer.
            var url = template + (template.Contains('?') ? "&" : "?") + "dns=" + Base64Url.EncodeToString(Query(0));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("application/dns-message");
            using var response = await Http.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode)
                return new ProbeRow(false, host, Lang.F("HTTPS ответил {0}", (int)response.StatusCode), false);
            var reply = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            return Answer(host, reply, 0, watch.ElapsedMilliseconds, false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new ProbeRow(false, host, Lang.F("нет ответа за {0} с", 5), false);
        }
        catch (HttpRequestException e)
        {
            return new ProbeRow(false, host, Lang.F("ошибка сети: {0}", e.Message), false);
        }
    }

    /// <summary>A recursive A question for ProbeName.</summary>
    private static byte[] Query(ushort id)
    {
        var query = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in ProbeName.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        query.AddRange([0, 0, 1, 0, 1]);
        return [.. query];
    }

    /// <summary>A row from a reply: the A/AAAA addresses it gives and the time, or why it is no answer.</summary>
    private static ProbeRow Answer(string target, ReadOnlySpan<byte> reply, ushort id, long ms, bool optional)
    {
        try
        {
            if (BinaryPrimitives.ReadUInt16BigEndian(reply) != id || (reply[2] & 0x80) == 0)
                return new ProbeRow(false, target, Lang.T("пришёл не ответ на вопрос"), optional);
            if ((reply[3] & 0x0F) is var code and not 0)
                return new ProbeRow(false, target, Lang.F("сервер ответил ошибкой (код {0})", code), optional);
            var addresses = new List<string>();
            var at = 12;
            for (var i = BinaryPrimitives.ReadUInt16BigEndian(reply[4..]); i > 0; i--) at = SkipName(reply, at) + 4;
            for (var i = BinaryPrimitives.ReadUInt16BigEndian(reply[6..]); i > 0; i--)
            {
                at = SkipName(reply, at);
                var type = BinaryPrimitives.ReadUInt16BigEndian(reply[at..]);
                var length = BinaryPrimitives.ReadUInt16BigEndian(reply[(at + 8)..]);
                at += 10;
                if (type == 1 && length == 4 || type == 28 && length == 16) addresses.Add(new IPAddress(reply.Slice(at, length)).ToString());
                at += length;
            }
            return new ProbeRow(true, target, Lang.F("{0} → {1} · {2} мс", ProbeName,
                addresses.Count > 0 ? string.Join(", ", addresses) : Lang.T("без адресов"), ms), optional);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return new ProbeRow(false, target, Lang.T("ответ не разобран"), optional);
        }
    }

    /// <summary>The offset after a name at `at`; a compression pointer ends the name.</summary>
    private static int SkipName(ReadOnlySpan<byte> data, int at)
    {
        while (data[at] != 0)
        {
            if ((data[at] & 0xC0) == 0xC0) return at + 2;
            at += data[at] + 1;
        }
        return at + 1;
    }

    private static ExecResult PowerShell(string script) => Exec.Run("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand "
        + Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [Text.Encoding]::UTF8\n$ErrorActionPreference = 'Stop'\n" + script)),
        60000);

    /// <summary>A PowerShell string literal.</summary>
    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

    /// <summary>Server addresses from text as the registry keeps them: separated by commas or spaces.</summary>
    private static string[] Servers(string text) => text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);

    private static List<string> Strings(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => [.. value.EnumerateArray().Select(s => s.GetString() ?? "")],
        JsonValueKind.String => [value.GetString()!],
        _ => [],
    };

    private static List<AdapterDns> ReadBackup()
    {
        try { return JsonSerializer.Deserialize<List<AdapterDns>>(File.ReadAllText(BackupFile)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }
}
