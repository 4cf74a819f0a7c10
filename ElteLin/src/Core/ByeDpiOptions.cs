namespace ElteLin.Core;

/// <summary>
/// One ciadpi command-line option: its group, usage line, a short description and the text that
/// gets appended to the argument field. <see cref="LinuxOnly"/> options do not exist in the
/// Windows build of ciadpi.
/// </summary>
public sealed record ByeOption(string Group, string Usage, string Text, string Template, bool LinuxOnly = false);

/// <summary>Catalogue of ciadpi options shown in the options dialog, with search and insertion.</summary>
public static class ByeDpiOptions
{
    private const string Proxy = "Прокси";
    private const string Limit = "Ограничение";
    private const string Split = "Разбиение";
    private const string Fake = "Подмена";
    private const string Auto = "Автоматика";
    private const string Other = "Прочее";

    /// <summary>Group names in display order; every option belongs to one of them.</summary>
    public static IEnumerable<string> Groups { get; } = [Proxy, Limit, Split, Fake, Auto, Other];

    /// <summary>
    /// BuildArguments parses Usage, so it must keep the "-x, --long &lt;value&gt;" form. Catalogue
    /// order is the display order, and Template is inserted as written.
    /// </summary>
    private static readonly ByeOption[] All =
    [
        new(Proxy, "-i, --ip <ip>", "Адрес, на котором прокси принимает подключения (по умолчанию 0.0.0.0).", "-i 127.0.0.1"),
        new(Proxy, "-p, --port <num>", "Порт прокси (по умолчанию 1080).", "-p 1080"),
        new(Proxy, "-I, --conn-ip <ip>", "Локальный адрес, с которого идут исходящие соединения.", "-I 0.0.0.0"),
        new(Proxy, "-c, --max-conn <count>", "Наибольшее число одновременных соединений (по умолчанию 512).", "-c 512"),
        new(Proxy, "-b, --buf-size <size>", "Размер буфера для данных в байтах (по умолчанию 16384).", "-b 16384"),
        new(Proxy, "-N, --no-domain", "Не принимать запросы по имени домена, только по IP-адресу.", "-N"),
        new(Proxy, "-U, --no-udp", "Запретить UDP через прокси (UDP ASSOCIATE).", "-U"),
        new(Proxy, "-C, --to-socks5 <ip:port>", "Отправлять соединения дальше через другой SOCKS5-прокси.", "-C 127.0.0.1:9050"),
        new(Proxy, "-E, --transparent", "Режим прозрачного прокси: трафик заворачивается на ciadpi правилами файрвола.", "-E", true),
        new(Proxy, "-D, --daemon", "Запуститься в фоне как демон.", "-D", true),
        new(Proxy, "-w, --pidfile <filename>", "Записать номер процесса в файл.", "-w /run/ciadpi.pid", true),

        new(Limit, "-K, --proto <t,h,u,i>", "Применять следующие приёмы только к этим протоколам: TLS, HTTP, UDP, IPv4.", "-Kt,h"),
        new(Limit, "-H, --hosts <file|:str>", "Применять следующие приёмы только к доменам из файла или списка после двоеточия.", "-H :example.com"),
        new(Limit, "-j, --ipset <file|:str>", "Применять следующие приёмы только к IP-адресам и подсетям из файла или списка.", "-j :203.0.113.0/24"),
        new(Limit, "-V, --pf <port[-portr]>", "Применять следующие приёмы только к этим портам или их диапазону.", "-V 443"),
        new(Limit, "-R, --round <num[-numr]>", "Номера запросов в соединении, к которым применяются приёмы (по умолчанию только к первому).", "-R 1-3"),

        new(Split, "-s, --split <pos_t>", "Разбить запрос в указанной позиции. Флаги: +s — от SNI, +h — от Host, +e — конец, +m — середина.", "-s1+s"),
        new(Split, "-d, --disorder <pos_t>", "Разбить запрос и отправить части в обратном порядке (disorder).", "-d1"),
        new(Split, "-o, --oob <pos_t>", "Разбить запрос и добавить байт внеполосных данных (OOB).", "-o1"),
        new(Split, "-q, --disoob <pos_t>", "Разбить запрос, отправить части в обратном порядке и с OOB-байтом.", "-q1"),
        new(Split, "-r, --tlsrec <pos_t>", "Разделить TLS ClientHello на две TLS-записи в указанной позиции.", "-r1+s"),
        new(Split, "-e, --oob-data <char>", "Какой байт отправлять как внеполосные данные для -o и -q.", "-e1"),

        new(Fake, "-f, --fake <pos_t>", "Разбить запрос и перед настоящей частью отправить поддельный пакет с малым TTL.", "-f-1"),
        new(Fake, "-t, --ttl <num>", "TTL поддельных пакетов: должен дойти до DPI, но не до сервера (по умолчанию 8).", "-t8"),
        new(Fake, "-O, --fake-offset <pos_t>", "С какого места брать данные для поддельного пакета.", "-O1"),
        new(Fake, "-l, --fake-data <file|:str>", "Своё содержимое поддельного пакета: файл или строка после двоеточия.", "-l :GET / HTTP/1.1"),
        new(Fake, "-n, --fake-sni <str>", "Подменить SNI в поддельном ClientHello. Символы ? # * заменяются случайными.", "-n example.com"),
        new(Fake, "-Q, --fake-tls-mod <r,o>", "Изменить поддельный ClientHello: r — случайные данные, o — взять из настоящего.", "-Qr"),
        new(Fake, "-k, --ip-opt[=file|:str]", "Добавить IP-опции в поддельные пакеты, чтобы сервер их отбросил.", "-k"),
        new(Fake, "-S, --md5sig", "Добавить в поддельные пакеты TCP-опцию MD5 Signature, чтобы сервер их отбросил.", "-S", true),
        new(Fake, "-a, --udp-fake <count>", "Сколько поддельных пакетов отправить перед UDP (по умолчанию 0).", "-a1"),

        new(Auto, "-A, --auto <t,r,s,n>", "Следующую группу приёмов пробовать, только если сработал признак блокировки: t — сброс, r — редирект, s — ошибка TLS, n — нет ответа.", "-At,r,s"),
        new(Auto, "-L, --auto-mode <0-3>", "Режим автоподбора: 1 — проверять и после ответа, 2 — сортировать группы по успеху, 3 — оба.", "-L1"),
        new(Auto, "-T, --timeout <sec>", "Сколько секунд ждать ответа, прежде чем считать соединение заблокированным.", "-T5"),
        new(Auto, "-u, --cache-ttl <sec>", "Сколько секунд помнить найденные для IP-адреса параметры.", "-u 100800"),
        new(Auto, "-y, --cache-dump <file|->", "Сохранить кеш автоподбора в файл или вывести его (-).", "-y -"),

        new(Other, "-M, --mod-http <h,d,r>", "Изменить HTTP-запрос: h — регистр Host, d — регистр домена, r — убрать пробел.", "-M h,d,r"),
        new(Other, "-m, --tlsminor <ver>", "Подменить младший номер версии TLS в ClientHello.", "-m 1"),
        new(Other, "-g, --def-ttl <num>", "TTL для всех исходящих соединений.", "-g8"),
        new(Other, "-F, --tfo", "Включить TCP Fast Open: запрос уходит вместе с установкой соединения.", "-F", true),
        new(Other, "-Y, --drop-sack", "Отбрасывать входящие пакеты с расширением SACK.", "-Y", true),
        new(Other, "-x, --debug <0|1|2>", "Подробность журнала: 0 — нет, 1 — основное, 2 — всё.", "-x 1"),
    ];

    /// <summary>
    /// All options when the query is blank; otherwise those whose usage or description contains it,
    /// ignoring case, in catalogue order.
    /// </summary>
    public static IEnumerable<ByeOption> Find(string? query)
    {
        // A blank query returns the whole catalogue array itself.
        if (string.IsNullOrWhiteSpace(query)) return All;
        var q = query.Trim();
        // Matching both the Russian text and its translation lets the search work in whichever
        // language is shown.
        return All.Where(o => o.Usage.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || o.Text.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || Lang.T(o.Text).Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Appends the option's template to the argument text, separated by one space.</summary>
    public static string Insert(string text, ByeOption option)
    {
        // Trailing spaces are trimmed first. Example: "-s1 " plus "-d1" gives "-s1 -d1", and an
        // empty field gives the template alone.
        var head = text.TrimEnd();
        return head.Length == 0 ? option.Template : head + " " + option.Template;
    }
}
