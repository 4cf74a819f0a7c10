using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>
/// A list of domains or addresses: a GitHub set (Builtin), an own list or MY SITES. Its entries lie
/// in config\lists\&lt;Id&gt;.txt; Count ≤ 0 means nothing is there yet.
/// </summary>
public sealed class ListSet
{
    public string Id { get; init; } = "";
    public string Title { get; set; } = "";
    public ListKind Kind { get; set; }
    public bool Builtin { get; init; }
    public bool Enabled { get; set; }
    public int Count { get; set; }
    /// <summary>MY SITES only: the ticked services' ids.</summary>
    public List<string>? Services { get; set; }
    public DateTime? Updated { get; set; }
}

/// <summary>Where a GitHub set comes from. Vpn: a list for a VPN client, never written into the engines.</summary>
public sealed record ListSource(string Id, string Title, ListKind Kind, bool Vpn, string Site, string Url, string Note);

/// <summary>What Import took from a text: Rejected counts the lines that were no entry of Kind.</summary>
public sealed record ImportResult(ListKind Kind, int Accepted, int Rejected);

/// <summary>A service of MY SITES: ticking it adds its domains.</summary>
public sealed record ServiceMeta(string Id, string Title, string Note, string[] Domains);

/// <summary>What ApplyAll wrote into one engine; IpNote — why the engine will not use the addresses.</summary>
public sealed record WriteReport(int Domains, int Ips, string? IpNote);

/// <summary>What an engine's lists hold from this program.</summary>
public sealed record EngineListStatus(bool Installed, int Domains, int Ips);

/// <summary>
/// The sets of the LISTS page (GitHub sets, own lists, MY SITES), kept in config\lists, and their
/// writing into the engines: Zapret and zapret2 get one block between this program's marker lines,
/// ByeDPI gets its hosts.txt and ipset.txt whole.
/// </summary>
public sealed class ListLibrary
{
    private const string MySitesId = "my-sites";
    private const string Begin = "# ElteLin lists: begin";
    private const string End = "# ElteLin lists: end";

    /// <summary>The package's lists that are the user's own: Export keeps them, ImportZip puts them back.</summary>
    private static readonly string[] ZapretUserLists = ["list-general-user.txt", "list-exclude-user.txt", "ipset-exclude-user.txt"];
    private static readonly string[] StarterServices = ["youtube", "discord"];

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    // An unfinished block (begin without end) runs to the end of the file, so it is replaced whole.
    private static readonly Regex BlockRx = new(@"^[ \t]*# ElteLin lists: begin[ \t]*\r?$.*?(?:^[ \t]*# ElteLin lists: end[ \t]*\r?$\n?|\z)",
        RegexOptions.Multiline | RegexOptions.Singleline);
    private static readonly Regex DomainRx = new(@"^(?=.{1,253}$)(?:[a-z0-9_](?:[a-z0-9_-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{1,59})$");
    private static readonly Regex IdRx = new("^[a-z0-9-]{1,64}$");
    private static readonly IdnMapping Idn = new();

    public static IReadOnlyList<string> Engines { get; } = ["zapret", "zapret2", "byedpi"];

    public static IReadOnlyList<ServiceMeta> Services { get; } =
    [
        new("youtube", "YouTube", "YouTube и его видео: youtube.com, googlevideo.com, ytimg.com…",
            ["youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com", "youtube-nocookie.com", "youtubei.googleapis.com"]),
        new("discord", "Discord", "Discord: сайт, приложение, голос и вложения.",
            ["discord.com", "discord.gg", "discord.media", "discordapp.com", "discordapp.net", "discord.co", "discordcdn.com"]),
        new("telegram", "Telegram", "Telegram: веб-версия и ссылки t.me.",
            ["telegram.org", "telegram.me", "t.me", "telegra.ph", "web.telegram.org"]),
        new("instagram", "Instagram", "Instagram: сайт и его картинки (cdninstagram.com).",
            ["instagram.com", "cdninstagram.com", "ig.me"]),
        new("facebook", "Facebook", "Facebook и Messenger.",
            ["facebook.com", "fbcdn.net", "fb.com", "messenger.com"]),
        new("x", "X (Twitter)", "X, бывший Twitter: x.com, twitter.com, twimg.com.",
            ["x.com", "twitter.com", "twimg.com", "t.co"]),
    ];

    /// <summary>The GitHub sets: blocked in Russia (written into the engines) and, marked Vpn, lists for a VPN client.</summary>
    private static readonly ListSource[] Sources =
    [
        new("refilter-domains", "Re:filter — домены", ListKind.Domains, false, "https://github.com/1andrevich/Re-filter-lists",
            "https://raw.githubusercontent.com/1andrevich/Re-filter-lists/main/domains_all.lst",
            "Домены из реестра Роскомнадзора и сообщений пользователей, заблокированные в России. Обновляется каждый день."),
        new("refilter-ips", "Re:filter — адреса", ListKind.Ips, false, "https://github.com/1andrevich/Re-filter-lists",
            "https://raw.githubusercontent.com/1andrevich/Re-filter-lists/main/ipsum.lst",
            "Подсети заблокированных в России адресов, собранные из реестра Роскомнадзора. Большой список: winws читает его при каждом запуске."),
        new("itdog-inside", "itdoginfo — заблокированное в России", ListKind.Domains, false, "https://github.com/itdoginfo/allow-domains",
            "https://raw.githubusercontent.com/itdoginfo/allow-domains/main/Russia/inside-raw.lst",
            "Короткий ручной список популярных сайтов, заблокированных в России."),
        new("itdog-outside", "itdoginfo — закрытое для России", ListKind.Domains, true, "https://github.com/itdoginfo/allow-domains",
            "https://raw.githubusercontent.com/itdoginfo/allow-domains/main/Russia/outside-raw.lst",
            "Сайты, которые сами не пускают пользователей из России. Обход DPI их не откроет: нужен VPN."),
        new("itdog-meta", "itdoginfo — сети Meta", ListKind.Ips, true, "https://github.com/itdoginfo/allow-domains",
            "https://raw.githubusercontent.com/itdoginfo/allow-domains/main/Subnets/IPv4/meta.lst",
            "Подсети Meta (Facebook, Instagram, WhatsApp) для VPN-клиента."),
    ];

    private readonly List<ListSet> _items;

    private ListLibrary(List<ListSet> items, bool mySitesNew)
    {
        _items = items;
        MySitesNew = mySitesNew;
    }

    public event Action? Changed;

    public IReadOnlyList<ListSet> Items => _items;
    public ListSet MySites => _items.First(i => i.Id == MySitesId);
    /// <summary>MY SITES has never been saved: it still waits for StartMySites.</summary>
    public bool MySitesNew { get; private set; }

    private static string Dir => Path.Combine(Paths.Config, "lists");
    private static string IndexFile => Path.Combine(Dir, "index.json");
    private static string EntriesFile(ListSet set) => Path.Combine(Dir, set.Id + ".txt");

    /// <summary>
    /// The sets of config\lists\index.json: every GitHub set of the catalogue (in its order, as
    /// stored or new and off), MY SITES, then the own lists. A broken index starts afresh.
    /// </summary>
    public static ListLibrary Load()
    {
        var stored = new List<ListSet>();
        try
        {
            if (File.Exists(IndexFile))
                stored = JsonSerializer.Deserialize<List<ListSet>>(File.ReadAllText(IndexFile), Json) ?? [];
        }
        catch (Exception e) { Log.Warn(Lang.F("Наборы списков не прочитаны, начинаю с чистых: {0}", e.Message)); }
        stored.RemoveAll(s => !IdRx.IsMatch(s.Id));

        var items = Sources.Select(source => stored.FirstOrDefault(s => s.Id == source.Id) is { } s
                ? new ListSet { Id = s.Id, Title = source.Title, Kind = source.Kind, Builtin = true, Enabled = s.Enabled, Count = s.Count, Updated = s.Updated }
                : new ListSet { Id = source.Id, Title = source.Title, Kind = source.Kind, Builtin = true })
            .ToList();
        var mine = stored.FirstOrDefault(s => s.Id == MySitesId);
        items.Add(mine ?? new ListSet { Id = MySitesId, Title = "Мои сайты", Kind = ListKind.Domains, Enabled = true, Services = [] });
        items.AddRange(stored.Where(s => !s.Builtin && s.Id != MySitesId));
        var library = new ListLibrary(items, mine is null);
        // The catalogue of services may have changed since the count was stored.
        library.MySites.Count = library.Lines(library.MySites).Count;
        return library;
    }

    public ListSource? SourceOf(ListSet set) => set.Builtin ? Sources.FirstOrDefault(s => s.Id == set.Id) : null;

    public bool IsVpn(ListSet set) => SourceOf(set)?.Vpn == true;

    /// <summary>The set goes into the engines now: it is on and is no VPN list.</summary>
    public bool Writes(ListSet set) => set.Enabled && !IsVpn(set);

    /// <summary>The set's own entries; for MY SITES the user's domains without the services'.</summary>
    public IReadOnlyCollection<string> Stored(ListSet set)
    {
        var file = EntriesFile(set);
        return File.Exists(file) ? File.ReadLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : [];
    }

    /// <summary>Every entry of the set, for MY SITES the ticked services' domains first.</summary>
    public IReadOnlyList<string> Lines(ListSet set) =>
        Services.Where(s => set.Services?.Contains(s.Id) == true).SelectMany(s => s.Domains)
            .Concat(Stored(set)).Distinct().ToList();

    /// <summary>Saves MY SITES: the ticked services and the domains of the text. Returns the own domains kept and the lines dropped as no domain.</summary>
    public (int Domains, int Dropped) SetMySites(IEnumerable<string> services, string domainsText)
    {
        var (domains, ips, neither) = Parse(domainsText);
        var set = MySites;
        set.Services = services.Where(id => Services.Any(s => s.Id == id)).Distinct().ToList();
        // Saving is the user's wish to have them written, also after УБРАТЬ ИЗ DPI-ИНСТРУМЕНТОВ.
        set.Enabled = true;
        set.Updated = DateTime.Now;
        WriteEntries(set, domains);
        set.Count = Lines(set).Count;
        MySitesNew = false;
        Save();
        return (domains.Count, ips.Count + neither);
    }

    /// <summary>
    /// A new MY SITES starts with YouTube and Discord, what the Flowseal package is made for, and
    /// takes over the domains the user already wrote into the package's list-general-user.txt, so
    /// they reach zapret2 and ByeDPI too.
    /// </summary>
    public void StartMySites(Package package)
    {
        var file = DomainTarget(package);
        var placeholder = Package.DefaultUserList("list-general-user.txt").Trim();
        var own = File.Exists(file)
            ? StripBlocks(File.ReadAllText(file)).Split('\n').Select(l => l.Trim()).Where(l => l != placeholder)
            : [];
        SetMySites(StarterServices, string.Join("\n", own));
    }

    public void SetEnabled(ListSet set, bool on)
    {
        set.Enabled = on;
        Save();
    }

    /// <summary>Deletes an own list with its entries; GitHub sets and MY SITES stay.</summary>
    public void Remove(ListSet set)
    {
        if (set.Builtin || set.Id == MySitesId || !_items.Remove(set)) return;
        File.Delete(EntriesFile(set));
        Save();
    }

    /// <summary>Enabled GitHub sets downloaded longer than age ago or never.</summary>
    public IReadOnlyList<ListSet> Stale(TimeSpan age) =>
        _items.Where(s => s.Enabled && SourceOf(s) != null && (s.Count <= 0 || s.Updated is not { } at || DateTime.Now - at > age)).ToList();

    /// <summary>Downloads a GitHub set again; a failed or empty answer keeps the earlier entries.</summary>
    public async Task<(bool Ok, string Message)> UpdateAsync(ListSet set, CancellationToken cancel)
    {
        if (SourceOf(set) is not { } source) return (false, Lang.F("«{0}» не скачивается: у него нет источника на GitHub.", set.Title));
        try
        {
            var text = await Net.GetTextAsync(source.Url, 60, cancel);
            var entries = await Task.Run(() =>
            {
                var (domains, ips, _) = Parse(text);
                return set.Kind == ListKind.Ips ? ips : domains;
            }, cancel);
            if (entries.Count == 0 || text.Contains("<html", StringComparison.OrdinalIgnoreCase))
                return (false, Lang.F("{0}: GitHub вернул не список. Прежний набор оставлен.", source.Title));
            WriteEntries(set, entries);
            set.Count = entries.Count;
            set.Updated = DateTime.Now;
            Save();
            return (true, Lang.F("{0}: записей {1}.", source.Title, entries.Count.ToString("N0")));
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            return (false, Lang.F("{0}: не скачан — {1}. Прежний набор оставлен.", source.Title, e.Message));
        }
    }

    /// <summary>
    /// Saves a text as the own list of that name (an earlier one of the same name is replaced).
    /// The kind is what most lines are; lines of the other kind or of none are rejected. Nothing
    /// accepted creates no list, but clears an existing one.
    /// </summary>
    public ImportResult Import(string name, string text)
    {
        var (domains, ips, neither) = Parse(text);
        var kind = ips.Count > domains.Count ? ListKind.Ips : ListKind.Domains;
        var (accepted, other) = kind == ListKind.Ips ? (ips, domains) : (domains, ips);
        var result = new ImportResult(kind, accepted.Count, other.Count + neither);
        var set = OwnNamed(name);
        if (set is null)
        {
            if (accepted.Count == 0) return result;
            set = new ListSet { Id = "own-" + Guid.NewGuid().ToString("N")[..8], Title = name, Kind = kind, Enabled = true };
            _items.Add(set);
        }
        set.Title = name;
        set.Kind = kind;
        WriteEntries(set, accepted);
        set.Count = accepted.Count;
        set.Updated = DateTime.Now;
        Save();
        return result;
    }

    /// <summary>Every domain (or address) of the enabled sets, VPN ones included, one a line; "" — none.</summary>
    public string ExportText(ListKind kind)
    {
        var entries = _items.Where(s => s.Enabled && s.Kind == kind).SelectMany(Lines).Distinct().ToList();
        return entries.Count == 0 ? "" : string.Join("\r\n", entries) + "\r\n";
    }

    /// <summary>A zip of every set with its entries and, given the package, its three user lists. Returns the sets written.</summary>
    public int Export(string file, Package? package)
    {
        using var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        Put(zip, "index.json", JsonSerializer.Serialize(_items, Json));
        foreach (var set in _items) Put(zip, $"sets/{set.Id}.txt", string.Join("\r\n", Stored(set)));
        if (package != null)
            foreach (var name in ZapretUserLists.Where(n => File.Exists(Path.Combine(package.Lists, n))))
                Put(zip, "zapret/" + name, File.ReadAllText(Path.Combine(package.Lists, name)));
        return _items.Count;
    }

    /// <summary>Brings back what Export wrote: sets by id (own lists also by name) and, given the package, its user lists. Returns the sets restored.</summary>
    public int ImportZip(string file, Package? package)
    {
        using var zip = ZipFile.OpenRead(file);
        var index = zip.GetEntry("index.json")
                    ?? throw new InvalidDataException(Lang.T("В архиве нет index.json: это не архив кнопки ЭКСПОРТ ВСЕГО."));
        var sets = JsonSerializer.Deserialize<List<ListSet>>(Read(index), Json) ?? [];
        var restored = 0;
        foreach (var saved in sets.Where(s => IdRx.IsMatch(s.Id)))
        {
            var set = _items.FirstOrDefault(i => i.Id == saved.Id) ?? (saved.Builtin ? null : OwnNamed(saved.Title));
            if (set is null)
            {
                // A GitHub set this version no longer has is left out.
                if (saved.Builtin) continue;
                set = saved;
                _items.Add(set);
            }
            set.Enabled = saved.Enabled;
            set.Updated = saved.Updated;
            if (!set.Builtin && set.Id != MySitesId) set.Kind = saved.Kind;
            if (set.Id == MySitesId) { set.Services = saved.Services ?? []; MySitesNew = false; }
            var entries = zip.GetEntry($"sets/{saved.Id}.txt") is { } e ? Read(e) : "";
            WriteEntries(set, entries.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList());
            set.Count = Lines(set).Count;
            restored++;
        }
        if (package != null)
            foreach (var name in ZapretUserLists)
                if (zip.GetEntry("zapret/" + name) is { } e)
                    SafeFile.WriteAllText(Path.Combine(package.Lists, name), Read(e));
        Save();
        return restored;
    }

    /// <summary>
    /// Writes every enabled set that Writes into each target engine: Zapret and zapret2 as one
    /// marked block in their domain and address lists, ByeDPI as its whole hosts.txt and ipset.txt.
    /// Engines that are no target lose what was written before. One result per target.
    /// </summary>
    public List<EngineApplied> ApplyAll(Package package, IReadOnlyCollection<string> targets, string byeListMode)
    {
        var writing = _items.Where(Writes).ToList();
        var allDomains = writing.Where(s => s.Kind == ListKind.Domains).SelectMany(Lines).Distinct().ToList();
        var allIps = writing.Where(s => s.Kind == ListKind.Ips).SelectMany(Lines).Distinct().ToList();
        var result = new List<EngineApplied>();
        foreach (var engine in Engines)
        {
            var target = targets.Contains(engine);
            if (!Installed(engine, package))
            {
                if (target) result.Add(new EngineApplied(engine, null, Lang.F("{0} не установлен: наборы запишутся в его списки после установки.", Name(engine))));
                continue;
            }
            List<string> domains = target ? allDomains : [], ips = target ? allIps : [];
            var ipsWritten = ips.Count;
            string? note = null;
            switch (engine)
            {
                case "zapret":
                    WriteBlock(DomainTarget(package), domains, Package.DefaultUserList("list-general-user.txt"));
                    // Outside the list mode the real list waits in the backup, and the addresses wait with it.
                    if (package.RealIpsetFile() is { } ipset) WriteBlock(ipset, ips, "");
                    else ipsWritten = 0;
                    if (ips.Count > 0) note = IpNote(package);
                    break;
                case "zapret2":
                    WriteBlock(Zapret2.ListFile, domains, "");
                    WriteBlock(Zapret2.IpsetFile, ips, Zapret2.DefaultIpset);
                    if (ips.Count > 0) note = Zapret2Note();
                    break;
                default:
                    WriteWhole(Path.Combine(ByeDpi.Lists, "hosts.txt"), domains);
                    WriteWhole(Path.Combine(ByeDpi.Lists, "ipset.txt"), ips);
                    if (ips.Count > 0 && byeListMode != "ipset")
                        note = "ByeDPI берёт адреса из lists\\ipset.txt только в режиме «по адресам» (раздел BYEDPI): сейчас они не действуют.";
                    break;
            }
            if (target) result.Add(new EngineApplied(engine, new WriteReport(domains.Count, ipsWritten, note)));
        }
        // As Save does: the panel's per-tool figures are read again once the lists are written.
        Changed?.Invoke();
        return result;
    }

    /// <summary>Advice while Zapret's IPSet mode is not «СПИСОК» and enabled sets bring addresses: winws then ignores them.</summary>
    public string? IpNote(Package package)
    {
        if (!package.HasEngine || package.ReadIpset() == IpsetMode.Loaded || !WritesIps()) return null;
        return package.RealIpsetFile() != null
            ? "Режим IPSet у Zapret не «СПИСОК»: адреса наборов записаны в сохранённый список IPSet, но winws их не читает, пока режим не «СПИСОК»."
            : "Режим IPSet у Zapret не «СПИСОК» и списка IPSet нет: адреса наборов не записаны. Обновите список IPSet в разделе СПИСКИ.";
    }

    /// <summary>Advice while enabled sets bring addresses but zapret2's preset has no profiles that read lists\ipset-user.txt.</summary>
    public string? Zapret2Note() =>
        Zapret2.Installed && WritesIps() && !Zapret2.UsesIpset(Zapret2.ReadPreset())
            ? "В пресете zapret2 нет профилей для адресов: адреса наборов лежат в lists\\ipset-user.txt, но winws2 их не читает. Включите ПРОФИЛИ ДЛЯ АДРЕСОВ в разделе ZAPRET 2."
            : null;

    /// <summary>What the engine's lists hold from this program now: our blocks' entries, for ByeDPI its two files.</summary>
    public static EngineListStatus StatusOf(string engine, Package package)
    {
        var installed = Installed(engine, package);
        return engine switch
        {
            "zapret" => new(installed, CountIn(DomainTarget(package), true), package.RealIpsetFile() is { } ipset ? CountIn(ipset, true) : 0),
            "zapret2" => new(installed, CountIn(Zapret2.ListFile, true), CountIn(Zapret2.IpsetFile, true)),
            _ => new(installed, CountIn(Path.Combine(ByeDpi.Lists, "hosts.txt"), false), CountIn(Path.Combine(ByeDpi.Lists, "ipset.txt"), false)),
        };
    }

    /// <summary>Zapret's list of domains that the package's strategies read besides Flowseal's.</summary>
    public static string DomainTarget(Package package) => Path.Combine(package.Lists, "list-general-user.txt");

    /// <summary>Only this program's marked blocks of a list text, markers included; "" — none.</summary>
    public static string Blocks(string text) => string.Concat(BlockRx.Matches(text).Select(m => m.Value));

    /// <summary>The list text without this program's marked blocks.</summary>
    public static string StripBlocks(string text) => BlockRx.Replace(text, "");

    /// <summary>The marked blocks of a file; none when the file is missing.</summary>
    public static IReadOnlyList<string> BlocksIn(string file) =>
        File.Exists(file) ? BlockRx.Matches(File.ReadAllText(file)).Select(m => m.Value).ToList() : [];

    private static bool Installed(string engine, Package package) => engine switch
    {
        "zapret" => package.HasEngine,
        "zapret2" => Zapret2.Installed,
        _ => ByeDpi.Installed,
    };

    private static string Name(string engine) => engine switch { "zapret2" => "zapret2", "byedpi" => "ByeDPI", _ => "Zapret" };

    private bool WritesIps() => _items.Any(s => Writes(s) && s.Kind == ListKind.Ips && s.Count > 0);

    private ListSet? OwnNamed(string name) =>
        _items.FirstOrDefault(i => !i.Builtin && i.Id != MySitesId && i.Title.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Entries of a list file: inside our blocks only, or every line of a file that is ours whole.</summary>
    private static int CountIn(string file, bool blocks)
    {
        if (!File.Exists(file)) return 0;
        var text = File.ReadAllText(file);
        return (blocks ? Blocks(text) : text).Split('\n').Count(l => l.Trim() is { Length: > 0 } t && !t.StartsWith('#'));
    }

    /// <summary>
    /// Puts the entries as one marked block at the end of the file in place of the earlier one; the
    /// user's lines stay. A missing file starts as fresh. Nothing to write and nothing written before
    /// leaves the file alone, and so does an unchanged text: winws2 rereads a changed list.
    /// </summary>
    private static void WriteBlock(string file, IReadOnlyList<string> entries, string fresh)
    {
        var old = File.Exists(file) ? File.ReadAllText(file) : null;
        if (entries.Count == 0 && (old is null || Blocks(old).Length == 0)) return;
        var rest = StripBlocks(old ?? fresh).TrimEnd('\r', '\n');
        var text = new StringBuilder(rest);
        if (rest.Length > 0) text.Append("\r\n");
        if (entries.Count > 0)
        {
            text.Append(Begin).Append("\r\n");
            foreach (var entry in entries) text.Append(entry).Append("\r\n");
            text.Append(End).Append("\r\n");
        }
        if (text.ToString() != old) SafeFile.WriteAllText(file, text.ToString());
    }

    /// <summary>A file of ByeDPI's, ours whole: ciadpi reads no comments, so there are no markers.</summary>
    private static void WriteWhole(string file, IReadOnlyList<string> entries)
    {
        if (entries.Count == 0 && !File.Exists(file)) return;
        var text = entries.Count == 0 ? "" : string.Join("\r\n", entries) + "\r\n";
        if (!File.Exists(file) || File.ReadAllText(file) != text) SafeFile.WriteAllText(file, text);
    }

    private static void WriteEntries(ListSet set, IReadOnlyList<string> entries) =>
        SafeFile.WriteAllText(EntriesFile(set), entries.Count == 0 ? "" : string.Join("\n", entries) + "\n");

    private void Save()
    {
        SafeFile.WriteAllText(IndexFile, JsonSerializer.Serialize(_items, Json));
        Changed?.Invoke();
    }

    private static void Put(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static string Read(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The domains and addresses of a list text, each once, and how many lines were neither.
    /// A line's entry is its first word before a '#'; blank and comment lines do not count.
    /// </summary>
    private static (List<string> Domains, List<string> Ips, int Neither) Parse(string text)
    {
        var domains = new List<string>();
        var ips = new List<string>();
        var neither = 0;
        foreach (var line in text.Split('\n'))
        {
            var word = line.Split('#')[0].Split([' ', '\t', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (word is null) continue;
            if (Ip(word) is { } ip) ips.Add(ip);
            else if (Domain(word) is { } domain) domains.Add(domain);
            else neither++;
        }
        return (domains.Distinct().ToList(), ips.Distinct().ToList(), neither);
    }

    /// <summary>An IPv4/IPv6 address or subnet in its plain form, or null.</summary>
    private static string? Ip(string word)
    {
        var slash = word.IndexOf('/');
        var address = slash < 0 ? word : word[..slash];
        if (!IPAddress.TryParse(address, out var ip)) return null;
        var v4 = ip.AddressFamily == AddressFamily.InterNetwork;
        // IPAddress also takes "1" or "1.2" as IPv4; a list entry is always the dotted four.
        if (v4 && address.Count(c => c == '.') != 3) return null;
        if (slash < 0) return ip.ToString();
        return int.TryParse(word[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var bits) && bits <= (v4 ? 32 : 128)
            ? ip + "/" + bits : null;
    }

    /// <summary>
    /// A domain as the engines match it: lower case, punycode, without scheme, path, port, "*." or
    /// "www." (subdomains count anyway); null when it is none.
    /// </summary>
    private static string? Domain(string word)
    {
        var host = word.ToLowerInvariant();
        if (host.IndexOf("://", StringComparison.Ordinal) is var scheme and >= 0) host = host[(scheme + 3)..];
        host = host.Split('/', '?')[0].Split(':')[0].TrimStart('*', '.').TrimEnd('.');
        if (host.StartsWith("www.")) host = host[4..];
        try { host = Idn.GetAscii(host); }
        catch (ArgumentException) { return null; }
        return DomainRx.IsMatch(host) ? host : null;
    }

    /// <summary>What ApplyAll did for one engine: Report when written, Skipped — why not.</summary>
    public sealed record EngineApplied(string Engine, WriteReport? Report, string? Skipped = null);
}
