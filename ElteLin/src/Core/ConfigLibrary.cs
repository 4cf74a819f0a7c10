using System.Text;
using System.Text.Json;

namespace ElteLin.Core;

/// <summary>Конфигурация из кэша раздела CONFIGS: параметры winws.exe, DNS перед запуском и итоги проверки.</summary>
public sealed class ConfigUnit
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    /// <summary>Параметры winws.exe одной строкой.</summary>
    public string Args { get; set; } = "";
    /// <summary>Стратегия, из которой взята конфигурация; "" — написана с нуля.</summary>
    public string Source { get; set; } = "";
    /// <summary>Что изменено относительно <see cref="Source"/>.</summary>
    public string Change { get; set; } = "";
    /// <summary>"" — не трогать, id провайдера или "custom:…".</summary>
    public string Dns { get; set; } = "";
    public bool Pinned { get; set; }
    /// <summary>Когда проверялась на тестовых сайтах; null — ни разу.</summary>
    public DateTime? Tested { get; set; }
    public int Ok { get; set; }
    public int Total { get; set; }
    /// <summary>Среднее время ответа сайтов, мс (показывается целым числом).</summary>
    public int AvgMs { get; set; }
    public DateTime Used { get; set; } = DateTime.Now;
}

/// <summary>
/// Cache of up to 200 configurations in config\configs.json. When it is full the least recently
/// used unpinned entry goes; pinned ones never do. Add may come from a background task while the
/// UI reads, so every access takes the lock and readers get snapshots.
/// </summary>
public sealed class ConfigLibrary
{
    public const int Capacity = 200;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string File => Path.Combine(Paths.Config, "configs.json");

    private readonly object _lock = new();
    private readonly List<ConfigUnit> _items;

    private ConfigLibrary(List<ConfigUnit> items) => _items = items;

    /// <summary>Raised after every change, on whatever thread made it; subscribers marshal to the UI.</summary>
    public event Action? Changed;

    /// <summary>Нет файла или он испорчен — пустой кэш.</summary>
    public static ConfigLibrary Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return new(JsonSerializer.Deserialize<List<ConfigUnit>>(System.IO.File.ReadAllText(File), Json) ?? []);
        }
        catch (Exception e) { Log.Warn(Lang.F("Кэш конфигураций не прочитан, начинаю пустой: {0}", e.Message)); }
        return new([]);
    }

    /// <summary>Identity of a configuration: its arguments however they are laid out, and its DNS.</summary>
    public static string Key(ConfigUnit unit) => ConfigText.Flat(unit.Args) + "\n" + unit.Dns;

    public IReadOnlyList<ConfigUnit> Items { get { lock (_lock) return _items.ToArray(); } }

    public int Pinned { get { lock (_lock) return _items.Count(i => i.Pinned); } }

    public ConfigUnit? Find(string id) { lock (_lock) return _items.FirstOrDefault(i => i.Id == id); }

    /// <summary>
    /// Merges into the entry with the same key (it keeps its id, pin and source, takes a given
    /// title and fresh test results) or adds a new one, making room by evicting the least recently
    /// used unpinned entry; Full when all 200 are pinned.
    /// </summary>
    public AddResult Add(ConfigUnit unit)
    {
        AddResult result;
        lock (_lock)
        {
            var key = Key(unit);
            if (_items.FirstOrDefault(i => Key(i) == key) is { } same)
            {
                if (unit.Title.Length > 0) same.Title = unit.Title;
                if (unit.Tested is not null)
                {
                    same.Tested = unit.Tested;
                    same.Ok = unit.Ok;
                    same.Total = unit.Total;
                    same.AvgMs = unit.AvgMs;
                }
                same.Used = DateTime.Now;
                result = AddResult.Updated;
            }
            else
            {
                if (_items.Count >= Capacity)
                {
                    var oldest = _items.Where(i => !i.Pinned).MinBy(i => i.Used);
                    if (oldest is null) return AddResult.Full;
                    _items.Remove(oldest);
                }
                // A field loaded from one entry and then edited still carries that entry's id.
                if (_items.Any(i => i.Id == unit.Id)) unit.Id = Guid.NewGuid().ToString("N");
                unit.Used = DateTime.Now;
                _items.Add(unit);
                result = AddResult.Added;
            }
            Save();
        }
        Changed?.Invoke();
        return result;
    }

    public void Rename(string id, string title) => Update(id, u => u.Title = title);

    public void SetPinned(string id, bool pinned) => Update(id, u => u.Pinned = pinned);

    /// <summary>Marks the entry as just used, so eviction takes it last.</summary>
    public void Touch(string id) => Update(id, u => u.Used = DateTime.Now);

    public void Remove(string id)
    {
        lock (_lock)
        {
            if (_items.RemoveAll(i => i.Id == id) == 0) return;
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Deletes every unpinned entry and tells how many went.</summary>
    public int RemoveUnpinned()
    {
        int removed;
        lock (_lock)
        {
            removed = _items.RemoveAll(i => !i.Pinned);
            if (removed == 0) return 0;
            Save();
        }
        Changed?.Invoke();
        return removed;
    }

    /// <summary>Entries whose title, source, change or arguments contain the query (blank = all), pinned first, then most recently used.</summary>
    public IReadOnlyList<ConfigUnit> View(string query)
    {
        var q = query.Trim();
        lock (_lock)
            return _items
                .Where(i => q.Length == 0 || new[] { i.Title, i.Source, i.Change, i.Args }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(i => i.Pinned).ThenByDescending(i => i.Used)
                .ToList();
    }

    private void Update(string id, Action<ConfigUnit> change)
    {
        lock (_lock)
        {
            if (_items.FirstOrDefault(i => i.Id == id) is not { } unit) return;
            change(unit);
            Save();
        }
        Changed?.Invoke();
    }

    // Called under the lock, so two threads never write the file at once.
    private void Save() => SafeFile.WriteAllText(File, JsonSerializer.Serialize(_items, Json));
}

/// <summary>Layout of winws.exe arguments in the CONFIGS field: one profile per line there, one line in the cache.</summary>
public static class ConfigText
{
    /// <summary>Each profile, up to and including its --new, on a line of its own.</summary>
    public static string Pretty(string args)
    {
        var text = new StringBuilder();
        foreach (var token in Tokens(args))
        {
            if (text.Length > 0 && text[^1] != '\n') text.Append(' ');
            text.Append(token);
            if (token == "--new") text.Append('\n');
        }
        return text.ToString().TrimEnd('\n');
    }

    /// <summary>One line with single spaces; whitespace inside quoted values stays as it is.</summary>
    public static string Flat(string text) => string.Join(" ", Tokens(text));

    // Arguments split on whitespace outside double quotes, as the Windows command line does.
    private static IEnumerable<string> Tokens(string text)
    {
        var token = new StringBuilder();
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"') quoted = !quoted;
            if (!quoted && char.IsWhiteSpace(c))
            {
                if (token.Length > 0) { yield return token.ToString(); token.Clear(); }
            }
            else token.Append(c);
        }
        if (token.Length > 0) yield return token.ToString();
    }
}
