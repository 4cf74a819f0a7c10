using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>
/// zapret2. It uses Lua scripts, which is why it looks nothing like the original zapret:
/// a preset is lua-init plus --lua-desync entries, an example is fake + fakedsplit
/// </summary>
public static class Zapret2
{
    public const string Repo = "bol-van/zapret2";
    public const string Engine = "winws2";

    // Based on the zapret2 example preset, aimed at YouTube and Discord
    public const string DefaultPreset =
        "--wf-tcp-out=80,443 --wf-udp-out=443\n" +
        @"--lua-init=@""%Z2%lua\zapret-lib.lua"" --lua-init=@""%Z2%lua\zapret-antidpi.lua""" + "\n" +
        @"--lua-init=""fake_default_tls = tls_mod(fake_default_tls,'rnd,rndsni')""" + "\n" +
        @"--blob=quic_google:@""%Z2%files\fake\quic_initial_www_google_com.bin""" + "\n" +
        @"--wf-raw-part=@""%Z2%windivert.filter\windivert_part.discord_media.txt""" + "\n" +
        @"--wf-raw-part=@""%Z2%windivert.filter\windivert_part.stun.txt""" + "\n" +
        @"--wf-raw-part=@""%Z2%windivert.filter\windivert_part.quic_initial_ietf.txt""" + "\n" +
        "--filter-tcp=80 --filter-l7=http --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
        "  --out-range=-d10 --payload=http_req\n" +
        "  --lua-desync=fake:blob=fake_default_http:ip_autottl=-2,3-20:ip6_autottl=-2,3-20:tcp_md5\n" +
        "  --lua-desync=fakedsplit:ip_autottl=-2,3-20:ip6_autottl=-2,3-20:tcp_md5\n" +
        "  --new\n" +
        "--filter-tcp=443 --filter-l7=tls --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
        "  --out-range=-d10 --payload=tls_client_hello\n" +
        "  --lua-desync=fake:blob=fake_default_tls:tcp_md5:repeats=11:tls_mod=rnd,dupsid,sni=www.google.com\n" +
        "  --lua-desync=multidisorder:pos=1,midsld\n" +
        "  --new\n" +
        "--filter-udp=443 --filter-l7=quic --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
        "  --payload=quic_initial\n" +
        "  --lua-desync=fake:blob=quic_google:repeats=11\n" +
        "  --new\n" +
        "--filter-l7=wireguard,stun,discord\n" +
        "  --payload=wireguard_initiation,wireguard_cookie,stun,discord_ip_discovery\n" +
        "  --lua-desync=fake:blob=0x00000000000000000000000000000000:repeats=2";

    public const string DefaultList =
        "# Domains zapret2 works on (subdomains are included). One per line.\r\n" +
        "youtube.com\r\n" +
        "youtu.be\r\n" +
        "yt3.ggpht.com\r\n" +
        "ytimg.com\r\n" +
        "googlevideo.com\r\n" +
        "discord.com\r\n" +
        "discord.gg\r\n" +
        "discord.media\r\n" +
        "discordapp.com\r\n" +
        "discordapp.net\r\n";

    public static string Dir => Paths.Tools("zapret2");
    public static string Exe => Path.Combine(Dir, "winws2.exe");
    public static string VersionFile => Path.Combine(Dir, "version.txt");

    public static string ListFile => Path.Combine(Dir, "lists", "list-user.txt");
    public static string PresetFile => Path.Combine(Paths.Config, "zapret2", "preset.txt");
    public static bool Installed => File.Exists(Exe);

    public static string Version()
    {
        // An unreadable or missing version file gives "", which never equals a release version, so
        // InstallAsync goes ahead.
        try { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : ""; }
        catch { return ""; }
    }

    public static string ReadPreset()
    {
        // A read failure falls back to the default preset. It does not throw.
        try { if (File.Exists(PresetFile)) return File.ReadAllText(PresetFile); }
        catch { }
        return DefaultPreset;
    }

    public static string IpsetFile => Path.Combine(Dir, "lists", "ipset-user.txt");

    public static readonly string DefaultIpset = "# Addresses zapret2 works on (IPv4 and IPv6, subnets). One per line. Never leave this file empty.\r\n" +
                                                 "203.0.113.113/32\r\n";

    // "--new" must keep its own line that way. A bare "--new" inside "#comment" sits on its own line too.
    private static readonly Regex NewMark = new(@"(?<=^|\s)--new(?=\s|$)", RegexOptions.Multiline);

    private static readonly Regex HostlistRef = new(@"--hostlist=(""?)%Z2%lists\\list-user\.txt\1", RegexOptions.IgnoreCase);

    // Where a profile starts, for both positional --filter-* and option --hostlist=, --ipset=
    private static readonly Regex ProfileStart = new(@"--(filter-|hostlist|ipset|payload|in-range|out-range|lua-desync|name\b|template\b|import\b)");

    public static bool UsesIpset(string preset) => preset.Contains("ipset-user.txt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds a copy of every hostlist profile that points at the ipset file instead of the user list,
    /// so the same blocks also apply to the addresses listed there.
    /// </summary>
    public static string AddIpsetProfiles(string preset)
    {
        // Running it again does nothing, so profiles are never added twice.
        if (UsesIpset(preset)) return preset;
        // The lookarounds do not consume the whitespace, so joining the parts with "--new" gives
        // back the original text exactly.
        var stmts = NewMark.Split(preset).ToList();

        // Put ipset profiles right after the last hostlist one
        int at = stmts.FindLastIndex(HostlistRef.IsMatch);
        // Returns the preset as it is when no statement names the user list through %Z2%. A
        // hostlist with some other path does not match.
        if (at < 0) return preset; // A preset without hostlist profiles is not standard, leave it
        var ips = new List<string>();
        for (int k = 0; k <= at; k++)
        {
            string profile = stmts[k];
            if (!HostlistRef.IsMatch(profile)) continue;

            // The first profile still has the preset header in it, strip the --wf-* and --lua-init part off
            if (k == 0)
            {
                Match ps = ProfileStart.Match(profile);
                if (ps.Success) profile = profile.Substring(ps.Index);
            }

            // "--new" is a token delimiter, so the profile has to sit on its own line
            if (!char.IsWhiteSpace(profile[0])) profile = "\n" + profile;
            // Group 1 repeats the opening quote, so a quoted hostlist path becomes a quoted ipset
            // path and an unquoted one stays unquoted.
            ips.Add(HostlistRef.Replace(profile,
                m => "--ipset=" + m.Groups[1].Value + @"%Z2%lists\ipset-user.txt" + m.Groups[1].Value));
        }

        // A last statement without a line break would be glued to the "--new" that follows it.
        if (!char.IsWhiteSpace(stmts[at][^1])) stmts[at] += "\n";
        stmts.InsertRange(at + 1, ips);
        return string.Join("--new", stmts);
    }

    /// <summary>Drops the ipset profiles again</summary>
    public static string RemoveIpsetProfiles(string preset)
    {
        if (!UsesIpset(preset)) return preset;
        // Drops every statement that mentions ipset-user.txt, including one the user wrote, not
        // only the ones AddIpsetProfiles added.
        return string.Join("--new", NewMark.Split(preset).Where(p => !p.Contains("ipset-user.txt", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The ipset file has to exist before winws2 starts</summary>
    public static void EnsureLists(string preset)
    {
        try
        {
            // An existing ipset file is never overwritten. It is only created when the preset uses
            // it and it is missing.
            if (!UsesIpset(preset) || File.Exists(IpsetFile)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(IpsetFile)!);
            File.WriteAllText(IpsetFile, DefaultIpset);
        }
        catch (Exception ex) { Log.Warn("zapret2: " + ex.Message); }
    }

    public static void SavePreset(string text) => SafeFile.WriteAllText(PresetFile, text);

    /// <summary>
    /// In the console form a preset is spread across lines with "^"+LF in CMD or bare LF in PowerShell as line
    /// continuations, "--new" is a token delimiter there too, so nothing gets removed, only made into one line.
    /// </summary>
    public static string Expand(string preset) => Regex.Replace(preset.Replace("\r\n", "\n"), @"\s*\^?\n\s*", " ").Trim()
                                                       .Replace("%Z2%", Dir + "\\");

    /// <summary>Every quoted absolute path the preset names has to exist</summary>
    public static List<string> Problems(string expanded)
    {
        var problems = new List<string>();
        if (!Installed) { problems.Add("zapret2 не установлен."); return problems; }

        // Only quoted absolute paths with a drive letter are checked, with or without the leading
        // @. A relative or unquoted path is not checked.
        foreach (Match m in Regex.Matches(expanded, @"@?""([A-Za-z]:\\[^""]*)"""))
        {
            string file = m.Groups[1].Value;
            if (!File.Exists(file)) problems.Add(Lang.F("Нет файла: {0}", file));
        }
        // The same file may be named more than once, and each is reported only once.
        return problems.Distinct().ToList();
    }

    public static async Task<(Release Release, ReleaseAsset Asset)?> FindLatestAsync(CancellationToken cancel)
    {
        Release? release = await Net.LatestAsync(Repo, cancel);
        ReleaseAsset? asset = release?.Assets.FirstOrDefault(a => Regex.IsMatch(a.Name, "^zapret2-v[\\d.]+\\.zip$", RegexOptions.IgnoreCase));
        return release is null || asset is null ? null : (release, asset);
    }

    public static async Task<UpdateReport> InstallAsync(bool force, Action<string, long, long>? progress, CancellationToken cancel)
    {
        var found = await FindLatestAsync(cancel);
        if (found is null) return new UpdateReport(false, "Не удалось узнать последнюю версию zapret2 на GitHub.");
        var (release, asset) = found.Value;
        string current = Version();
        // Skipped only when the engine exe exists too, so a missing exe with a leftover
        // version.txt still reinstalls.
        if (Installed && !force && current == release.Version)
            return new UpdateReport(true, "Уже свежая версия, обновлять нечего.", current, false, true);

        string stage = Path.Combine(Paths.Downloads, "zapret2");
        // Wipes the stage from any earlier run, so extraction never mixes with old files.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        string archive = Path.Combine(stage, asset.Name);

        Log.Info(Lang.F("Скачиваю {0}", asset.Name));
        await Net.DownloadAsync(asset.Url, archive, (d, t) => progress?.Invoke("download", d, t), cancel);
        // Extraction and the file swap run off the calling thread.
        return await Task.Run(() => InstallArchive(archive, release.Version, stage), cancel);
    }

    // The only files taken from the binaries folder, the rest of the engine folder is scripts, filters and fake payload
    private static readonly string[] EngineFiles = ["winws2.exe", "WinDivert.dll", "WinDivert64.sys", "cygwin1.dll"];

    public static UpdateReport InstallArchive(string archive, string version, string stage)
    {
        // The engine is stopped first, because its running exe and driver files cannot be replaced
        // while they are in use.
        Bypass.Stop(Engine);
        Swap? swap = null;
        try
        {
            List<(ZipArchiveEntry Entry, string Name)> entries;
            using (var zip = ZipFile.OpenRead(archive))
            {
                string? problem = SafeZip.Check(zip);
                if (problem != null) return new UpdateReport(false, problem);
                // Entries that Clean rejects (null) and folder entries (ending in '/') are dropped
                // before any mapping.
                entries = zip.Entries.Select(e => (e, SafeZip.Clean(e.FullName, out _) ?? ""))
                    .Where(x => x.Item2.Length > 0 && !x.Item2.EndsWith('/')).ToList();

                // The archive may carry a wrapper folder, it is the one whose folder holds winws2.exe the real files lie in it
                string? root = entries.Select(x => TopFolder(x.Name)).FirstOrDefault(r => entries.Any(x => x.Name == r + "binaries/windows-x86_64/winws2.exe"));
                if (root is null) return new UpdateReport(false, "В архиве нет binaries\\windows-x86_64\\winws2.exe.");

                (string SourcePath, string DestinationPath)[] mapping =
                [
                    (root + "binaries/windows-x86_64/", ""),
                    (root + "lua/", @"lua/"), (root + "files/fake/", @"files/fake/"), (root + "init.d/windivert.filter.examples/", @"windivert.filter/")
                ];

                // Everything lands in one folder first and goes in only once it is all there, so a mid-way failure leaves the old copy untouched
                string install = Path.Combine(stage, "new");
                if (Directory.Exists(install)) Directory.Delete(install, true);
                Directory.CreateDirectory(install);
                foreach (var x in entries)
                {
                    var e = x.Entry; var n = x.Name;
                    if (n == root + "docs/LICENSE.txt") { SafeZip.Extract(e, install, "LICENSE.txt"); continue; }
                    foreach (var m in mapping)
                    {
                        if (!n.StartsWith(m.SourcePath, StringComparison.Ordinal)) continue;
                        string dst = m.DestinationPath + n[m.SourcePath.Length..];
                        // Only the EngineFiles are taken from the binaries folder. Each entry goes
                        // to the first mapping whose prefix matches.
                        if (m.SourcePath.EndsWith("windows-x86_64/") && !EngineFiles.Contains(dst, StringComparer.OrdinalIgnoreCase)) continue;
                        SafeZip.Extract(e, install, dst);
                        break;
                    }
                }
                // Closes the archive before the swap. The enclosing using disposes it again, which
                // does nothing more.
                zip.Dispose();
                // version.txt is written into the staged copy, so it is swapped in together with
                // the files it describes.
                File.WriteAllText(Path.Combine(install, Path.GetRelativePath(Dir, VersionFile)), version);
                // Checked again after extraction because Extract may have skipped or renamed the
                // entry.
                if (!File.Exists(Path.Combine(install, Path.GetFileName(Exe))))
                    return new UpdateReport(false, "В архиве нет binaries\\windows-x86_64\\winws2.exe.");

                var staged = Directory.EnumerateFiles(install, "*", SearchOption.AllDirectories).ToList();
                swap = new Swap(Path.Combine(stage, "old"));

                // Clear these whole, a later version can drop a fake file or a filter, leaving the folder half old
                foreach (string folder in new[] { "lua", "files", "windivert.filter" }) swap.Aside(Path.Combine(Dir, folder));
                // Every file about to be replaced is set aside first, so Failure can put the old
                // set back.
                foreach (string path in staged) swap.Aside(Path.Combine(Dir, Path.GetRelativePath(install, path)));
                foreach (string path in staged) swap.Place(path, Path.Combine(Dir, Path.GetRelativePath(install, path)));

                Directory.CreateDirectory(Path.GetDirectoryName(ListFile)!);
                // The user's domain list is kept across updates. It is only written when it is
                // missing.
                if (!File.Exists(ListFile)) File.WriteAllText(ListFile, DefaultList);

                try { Directory.Delete(stage, true); } catch { }
                // One is taken off the count for version.txt, which is not part of the archive.
                Log.Ok(Lang.F("zapret2 {0}: файлов {1}", version, staged.Count - 1));
                return new UpdateReport(true, Lang.F("zapret2 установлен: {0}", version), version);
            }
        }
        catch (Exception ex)
        {
            // Before the swap starts nothing installed has changed. After that, swap decides what
            // the message says about the restore.
            return new UpdateReport(false, swap is null ? Lang.F("{0}. Установленное не тронуто.", ex.Message) : swap.Failure(ex));
        }
    }

    /// <summary>The top-level folder of a packed name with its slash (for example "zapret2-v0.9.4/")</summary>
    internal static string TopFolder(string name) => name.Split('/')[0] + "/";

    /// <returns>null on success, otherwise why not</returns>
    public static string? Start(string preset)
    {
        // winws (Zapret) and winws2 both divert the same traffic, so they are not run together.
        if (Bypass.IsRunning("winws"))
            return "Уже работает winws.exe (Zapret). Два обхода сразу мешают друг другу: остановите один из них.";
        EnsureLists(preset);
        string expanded = Expand(preset);
        List<string> problems = Problems(expanded);
        // Only the first problem is reported. Start runs only with an empty list.
        return problems.Count > 0 ? problems[0] : Bypass.Start(Engine, Exe, expanded, Dir, "zapret2");
    }
}

/// <summary>Which --lua-desync entries in a zapret2 preset are which strategy, for the strategy list</summary>
public static class Zapret2Strategies
{
    // The TLS strategies to offer, in order
    public static readonly string[] Tls =
    [
        "--lua-desync=fake:blob=fake_default_tls:tcp_md5:repeats=6 --lua-desync=multidisorder:pos=1,midsld",
        "--lua-desync=multisplit:pos=1",
        "--lua-desync=multidisorder:pos=midsld",
        "--lua-desync=fake:blob=fake_default_tls:tcp_ts=-1000",
        "--lua-desync=fakedsplit:pos=1:tcp_md5",
        "--lua-desync=fake:blob=fake_default_tls:badsum --lua-desync=multisplit:pos=sniext+1",
        "--lua-desync=hostfakesplit:tcp_md5",
        "--lua-desync=fake:blob=fake_default_tls:ip_autottl=-2,3-20 --lua-desync=multidisorder:pos=1,midsld",
        "--lua-desync=multisplit:pos=2",
        "--lua-desync=multidisorder:pos=1,midsld",
        "--lua-desync=fakeddisorder:pos=midsld:tcp_md5",
        "--lua-desync=fake:blob=fake_default_tls:tcp_md5:tls_mod=rnd,dupsid",
        "--lua-desync=fake:blob=0x00000000:tcp_md5 --lua-desync=fake:blob=fake_default_tls:tcp_md5:tls_mod=rnd,dupsid --lua-desync=multisplit:pos=2",
        "--lua-desync=fake:blob=fake_default_tls:tcp_seq=-3000",
        "--lua-desync=multisplit:pos=sniext+1",
        "--lua-desync=fakedsplit:pos=midsld:tcp_ts=-1000",
        "--lua-desync=fake:blob=fake_default_tls:tcp_md5:repeats=11 --lua-desync=multisplit:pos=midsld",
        "--lua-desync=hostfakesplit:midhost=midsld:tcp_md5",
        "--lua-desync=fake:blob=fake_default_tls:tcp_md5 --lua-desync=fakedsplit:pos=midsld:tcp_md5",
        "--lua-desync=multidisorder:pos=sniext+1",
        "--lua-desync=fakeddisorder:pos=1,midsld:tcp_md5",
        "--lua-desync=fake:blob=fake_default_tls:tcp_md5:tls_mod=rnd,dupsid,padencap --lua-desync=multidisorder:pos=midsld",
        "--lua-desync=fake:blob=fake_default_tls:badsum:repeats=6 --lua-desync=multidisorder:pos=1,midsld",
        "--lua-desync=tcpseg:pos=0,-1:seqovl=1 --lua-desync=drop"
    ];

    private static readonly Regex NewMark = new(@"(?<=^|\s)--new(?=\s|$)");
    /// <summary>
    /// A quoted value may hold spaces and still counts as one entry.
    /// </summary>
    private static readonly Regex Desync = new(@"(?<=^|\s)--lua-desync=(?:""[^""]*""|[^\s""])+");
    private static readonly Regex TlsMark = new(@"--filter-l7=[^\s]*\btls\b|--payload=[^\s]*\btls_client_hello\b");

    // Without the leading -- so an ":hostlist=" in a fake option can never match, --hostlist-exclude= stays untouched too
    private static readonly Regex UserHostlist = new(@"--hostlist=(""?)[^""\s]*list-user\.txt\1", RegexOptions.IgnoreCase);

    /// <summary>What the strategy is made of: "fake + multidisorder", which is what it shows</summary>
    public static string Title(string desync) => string.Join(" + ", Desync.Matches(desync).Select(m => m.Value[13..]));

    /// <summary>The span of the first profile that handles TLS, up to its "--new" or the end of the preset</summary>
    public static (int Start, int End)? TlsProfile(string preset)
    {
        int start = 0;
        foreach (int end in NewMark.Matches(preset).Select(m => m.Index).Append(preset.Length))
        {
            // The first slice still holds the header (--wf-*, --lua-init). Only --filter-l7 naming
            // tls or --payload naming tls_client_hello counts, so a header --wf-tcp-out=443 alone
            // never picks the first slice.
            if (TlsMark.IsMatch(preset[start..end])) return (start, end);
            // Moves past the matched "--new" so it is not counted in the next profile. Math.Min
            // keeps the slice valid for the final end, which is preset.Length and has no "--new"
            // after it.
            start = Math.Min(preset.Length, end + "--new".Length);
        }
        return null;
    }

    public static string TlsDesync(string preset) => TlsProfile(preset) is var (a, b)
                                                         ? string.Join(" ", Desync.Matches(preset[a..b]).Select(m => m.Value))
                                                         : "";

    /// <summary>Puts the given --lua-desync entries in place of the TLS profile's own, where its first one stood</summary>
    public static string WithTls(string preset, string desync)
    {
        if (TlsProfile(preset) is not var (start, end)) return preset;
        string block = preset[start..end];
        var old = Desync.Matches(block).ToList();
        var entries = Desync.Matches(desync).Select(m => m.Value).ToList();
        // An input with no --lua-desync entries leaves the preset as it was and never empties the
        // profile.
        if (entries.Count == 0) return preset;

        string fresh;
        if (old.Count == 0)
        {
            // A profile without desync entries gets them appended, one per line
            fresh = block.TrimEnd() + "\n  " + string.Join("\n  ", entries) + (block.EndsWith('\n') || end < preset.Length ? "\n  " : "");
        }
        else
        {
            Match first = old[0];
            // Entries that sat on a line of their own keep that layout, otherwise they are separated by a space
            int indent = block.LastIndexOf('\n', Math.Max(0, first.Index - 1)) + 1;
            string pad = block[indent..first.Index];
            // Example: "  --lua-desync=a" on its own line gives pad "  ", so the new entries are
            // joined with "\n  ". With "--payload=x --lua-desync=a" the pad is not blank, so they
            // are joined with one space.
            string separator = pad.Trim().Length == 0 ? "\n" + pad : " ";

            var edited = new StringBuilder(block);

            // Remove all old entries but the first, from the end so the earlier positions stay valid
            for (int i = old.Count - 1; i >= 1; i--)
            {
                Match m = old[i];
                int at = block.LastIndexOf('\n', Math.Max(0, m.Index - 1));
                string gap = block[(at + 1)..m.Index];
                int nl = block.IndexOf('\n', m.Index + m.Length);
                string rest = nl < 0 ? block[(m.Index + m.Length)..] : block[(m.Index + m.Length)..nl];

                // An entry alone on its line goes with the line, otherwise with the space before it
                if (at >= 0 && gap.Trim().Length == 0 && rest.Trim().Length == 0) edited.Remove(at, m.Index + m.Length - at);
                else edited.Remove(m.Index > 0 && char.IsWhiteSpace(block[m.Index - 1]) ? m.Index - 1 : m.Index,
                                 m.Index + m.Length - (m.Index > 0 && char.IsWhiteSpace(block[m.Index - 1]) ? m.Index - 1 : m.Index));
            }
            // The first old entry is kept until last, so its position is still the one found in
            // block when the new entries go in there.
            edited.Remove(first.Index, first.Length).Insert(first.Index, string.Join(separator, entries));
            fresh = edited.ToString();
        }
        return preset[..start] + fresh + preset[end..];
    }

    /// <summary>Pointing the domain profiles at our own list instead of the preset's list-user.txt</summary>
    public static string WithHostlist(string preset, string file) =>
        UserHostlist.Replace(preset, _ => "--hostlist=\"" + file + "\"");
}
