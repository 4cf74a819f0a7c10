using System.Diagnostics;
using ElteLin.Core;
using Dns = ElteLin.Core.Dns;

namespace ElteLin.Tests;

/// <summary>Custom DNS text, changing and restoring the adapters' DNS through the PowerShell stand-in, and probing a dnsmasq on loopback.</summary>
public class DnsTests
{
    [Fact]
    public void ParseCustomTakesAddressesAndHttpsDohAndRefusesOtherKinds()
    {
        // Tokens may be separated by spaces or commas. The normal form joins them with ", " and
        // puts IPv4 before IPv6 and the DoH address last, as the next case also shows.
        var both = Dns.ParseCustom(" 1.1.1.1 1.0.0.1,https://cloudflare-dns.com/dns-query ");
        Assert.Equal("1.1.1.1, 1.0.0.1, https://cloudflare-dns.com/dns-query", both.Normal);
        // The provider id is derived from the normal text, so the same servers always give the
        // same id, and TitleOf prefixes it with "СВОЙ: ".
        Assert.Equal(Dns.CustomId(both.Normal), both.Provider!.Id);
        Assert.Equal(["1.1.1.1", "1.0.0.1"], both.Provider.V4);
        Assert.Equal("https://cloudflare-dns.com/dns-query", both.Provider.DohTemplate);

        var six = Dns.ParseCustom("2606:4700:4700::1111, 1.1.1.1");
        Assert.Equal("1.1.1.1, 2606:4700:4700::1111", six.Normal);
        Assert.Null(six.Provider!.DohTemplate);
        Assert.Equal("СВОЙ: 1.1.1.1, 2606:4700:4700::1111", Dns.TitleOf(six.Provider.Id));

        // A lone DoH address takes the servers its host name resolves to.
        var lone = Dns.ParseCustom("https://localhost/dns-query");
        Assert.Contains("127.0.0.1", lone.Provider!.V4);
        Assert.EndsWith(", https://localhost/dns-query", lone.Normal);

        // In each refused case the error names the token that failed: an unsupported scheme, a
        // word, or a three-part address.
        foreach (var (text, reason) in new[] { ("tls://1.1.1.1", "tls://"), ("1.1.1.1 sdns://AgcAAAAAAAAA", "sdns://"), ("dns please", "dns"), ("1.1.1", "1.1.1") })
        {
            var refused = Dns.ParseCustom(text);
            Assert.Null(refused.Provider);
            Assert.Contains(reason, refused.Error);
        }
    }

    [Fact]
    public async Task ApplyPutsServersOnConnectedAdaptersAndRestoreReturnsTheFirstOnes()
    {
        using var stands = new Stands();
        // "Ethernet" takes DNS from DHCP, "Ethernet 2" has a server set by hand, "Wi-Fi" is disconnected.
        File.WriteAllText(Environment.GetEnvironmentVariable("BRITEREL_STUB_STATE")!, """
            {"adapters": [
             {"Name": "Ethernet", "Status": "Up", "ifIndex": 12, "DefaultRoute": true, "DhcpServers": ["192.0.2.1"], "NameServer": []},
             {"Name": "Ethernet 2", "Status": "Up", "ifIndex": 14, "DefaultRoute": true, "DhcpServers": [], "NameServer": ["198.51.100.53"]},
             {"Name": "Wi-Fi", "Status": "Disconnected", "ifIndex": 7, "DefaultRoute": false, "DhcpServers": [], "NameServer": []}]}
            """);
        // No backup exists before the first change. RestoreAsync relies on one, as the last
        // assertion of this test shows.
        Assert.False(Dns.HasBackup);

        var change = await Dns.ApplyAsync(Dns.CustomId("127.0.0.1"));
        Assert.True(change.Ok, change.Error);
        Assert.True(Dns.HasBackup);
        var adapters = await Dns.ReadAsync();
        // The disconnected "Wi-Fi" is left out, so only adapters whose status is Up are read and
        // changed.
        Assert.Equal(["Ethernet", "Ethernet 2"], adapters.Select(a => a.Alias));
        // Static holds the servers set by hand. After ApplyAsync both adapters carry the chosen
        // server that way.
        Assert.All(adapters, a => { Assert.Equal(["127.0.0.1"], a.Servers); Assert.Equal("127.0.0.1", a.Static); });

        // A second change keeps the first backup and registers the provider's DoH address.
        change = await Dns.ApplyAsync("cloudflare");
        Assert.True(change.Ok, change.Error);
        Assert.Null(change.Warning);
        // The provider's two IPv4 servers come first, followed by its two IPv6 servers.
        Assert.Equal(["1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001"], (await Dns.ReadAsync())[0].Servers);

        change = await Dns.RestoreAsync();
        Assert.True(change.Ok, change.Error);
        adapters = await Dns.ReadAsync();
        // The DHCP adapter goes back to an empty Static and its DHCP server, while the hand-set
        // adapter gets its own server back as Static.
        Assert.Equal(["192.0.2.1"], adapters[0].Servers);
        Assert.Equal("", adapters[0].Static);
        Assert.Equal(["198.51.100.53"], adapters[1].Servers);
        Assert.Equal("198.51.100.53", adapters[1].Static);
        Assert.False(Dns.HasBackup);
        // With the backup used up, a second restore reports failure rather than changing anything.
        Assert.False((await Dns.RestoreAsync()).Ok);
    }

    [Fact]
    public async Task ProbeGetsAnAnswerFromALiveServerAndAFailureFromADeadOne()
    {
        using var root = new TempRoot();
        var pidFile = Path.Combine(root.Dir, "dnsmasq.pid");
        // Without --no-daemon dnsmasq returns once it listens; 127.0.0.78 has nothing listening.
        var (code, output) = TempRoot.Run("dnsmasq", $"--port=53 --listen-address=127.0.0.77 --bind-interfaces --no-resolv --no-hosts "
            + $"--conf-file=/dev/null --pid-file={pidFile} --address=/example.com/192.0.2.10");
        Assert.True(code == 0, output);
        try
        {
            var provider = Dns.ParseCustom("127.0.0.77, 127.0.0.78").Provider!;
            var rows = await Dns.ProbeAsync(provider, CancellationToken.None);
            // One row per server, in the order the text gave them: the live one first, the silent
            // one second.
            Assert.Equal(2, rows.Count);
            Assert.True(rows[0].Ok, rows[0].Detail);
            Assert.Equal("127.0.0.77", rows[0].Target);
            Assert.Contains("192.0.2.10", rows[0].Detail);
            Assert.False(rows[1].Ok);
            Assert.All(rows, r => Assert.False(r.Optional));
        }
        finally
        {
            // dnsmasq writes its own pid once it runs. Killing it in finally stops a failed
            // assertion from leaving it bound to the address.
            using var dnsmasq = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
            dnsmasq.Kill();
            dnsmasq.WaitForExit();
        }
    }
}
