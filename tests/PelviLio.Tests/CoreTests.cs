using System.Diagnostics;
using System.Reflection;
using PelviLio.Core;
using Xunit;

namespace PelviLio.Tests;

public class LangTests
{
    [Fact]
    public void TPicksLanguageColumnAndFallsBackToKey()
    {
        Lang.Current = AppLanguage.Korean;
        Assert.Equal("접속", Lang.T("Connect"));
        Lang.Current = AppLanguage.Chinese;
        Assert.Equal("连接", Lang.T("Connect"));
        // An unknown key comes back unchanged.
        Assert.Equal("NoSuchKey", Lang.T("NoSuchKey"));
    }

    [Fact]
    public void TogglePersistsAndLoadReadsItBack()
    {
        Lang.Current = AppLanguage.Korean;
        Lang.Toggle();
        // 模拟重新启动: 内存中的语言回到默认
        typeof(Lang).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, AppLanguage.Korean);
        Lang.Load();
        Assert.Equal(AppLanguage.Chinese, Lang.Current);
    }
}

public class ConnectTests
{
    private const string OkAnswer = """
        {"ok":true,"ip":"203.0.113.11","days_left":30,"expire":"2027-01-10 23:59","server":"node01.exitline.example","wss_port":443,"wss_path":"kvpnwss2026","mode":"pc_fixed","wg_conf":"[Interface]\nPrivateKey = k\nAddress = 10.66.0.2/32\nDNS = 1.1.1.1, 8.8.8.8\n\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1\n"}
        """;

    [Fact]
    public void LoginAnswerGivesTheConfWrittenAndItsDns()
    {
        var login = AccountApi.ParseLogin(OkAnswer);
        Assert.True(login.Ok);
        Assert.Equal(("node01.exitline.example", 443, "kvpnwss2026", "pc_fixed", 30, "2027-01-10 23:59", "203.0.113.11"),
            (login.Server, login.WssPort, login.WssPath, login.Mode, login.DaysLeft, login.Expire, login.Ip));

        var lines = File.ReadAllLines(WgInstallHelper.WriteConf(login.WgConf!, 40123));
        // WriteConf puts an Endpoint pointing at the local wstunnel port directly after [Peer].
        Assert.Equal("Endpoint = 127.0.0.1:40123", lines[Array.IndexOf(lines, "[Peer]") + 1]);
        Assert.Equal("1.1.1.1, 8.8.8.8", WgInstallHelper.InterfaceDns(login.WgConf!));
    }

    [Fact]
    public void InterfaceDnsIgnoresOtherSections()
    {
        // Only DNS under [Interface] counts, with or without spaces around "=". A missing entry
        // gives "".
        Assert.Equal("9.9.9.9", WgInstallHelper.InterfaceDns("[Peer]\nDNS = 1.2.3.4\n[Interface]\nDNS=9.9.9.9\n"));
        Assert.Equal("", WgInstallHelper.InterfaceDns("[Interface]\nAddress = 10.0.0.2/32\n"));
    }

    [Theory]
    [InlineData("""{"ok":false,"error":"auth"}""", "AuthFail")]
    [InlineData("""{"ok":false,"error":"device_limit"}""", "DeviceLimit")]
    [InlineData("""{"ok":false,"error":"wrong_launcher"}""", "WrongLauncher")]
    [InlineData("""{"ok":false,"error":"no_line"}""", "NoLine")]
    [InlineData("""{"ok":false,"error":"banned"}""", "ApiFail")]
    [InlineData("""{"ok":true,"server":"node01.exitline.example"}""", "ConfigFail")]
    [InlineData("""{"ok":true,"wg_conf":"[Interface]"}""", "ConfigFail")]
    [InlineData("<html>502</html>", "ApiFail")]
    public void LoginFailuresMapToLangKeys(string json, string key)
    {
        var login = AccountApi.ParseLogin(json);
        Assert.False(login.Ok);
        Assert.Equal(key, login.Error);
        // Every error key must have its own translation rather than the key fallback.
        Assert.NotEqual(key, Lang.T(key));
    }

    [Fact]
    public void DeviceIdIsStable() => Assert.Equal(DeviceId.Get(), DeviceId.Get());

    [Fact]
    public void HostDisplayShowsIpsOnly()
    {
        // Host names become IPs and any port is kept.
        Assert.Equal("203.0.113.12:443", HostDisplay.ToIp("node02.exitline.example:443"));
        Assert.Equal("198.51.100.7", HostDisplay.ToIp("198.51.100.7"));
        Assert.Equal("wss 203.0.113.13:443 up", HostDisplay.SanitizeLog("wss node03.exitline.example:443 up"));
    }

    [Theory]
    [InlineData("1.2.4", "1.2.3", true)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("beta", "1.2.3", false)]
    [InlineData("1.2.3", "dev", true)]
    public void UpdateIsNewer(string remote, string local, bool newer) =>
        Assert.Equal(newer, UpdateService.IsNewer(remote, local));
}

public class WssTunnelTests
{
    [Fact]
    public void StartRunsWstunnelAndWatchdogRevivesIt()
    {
        var tools = Path.GetDirectoryName(WssTunnel.BinPath)!;
        string Expected(int port) =>
            $"client -P p1 -L udp://127.0.0.1:{port}:127.0.0.1:51820?timeout_sec=0 wss://localhost:8443";
        try
        {
            var (ok, msg, port) = WssTunnel.Start("localhost", 8443, "p1");
            Assert.True(ok, msg);
            Assert.Equal(Expected(port), File.ReadAllText(Path.Combine(tools, "args")).Trim());

            // The pid is read from the file in the tools folder, so this kills the running
            // wstunnel process.
            Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(tools, "pid")))).Kill();
            // Waits up to 50 × 100 ms = 5 s for the death to be seen.
            for (int i = 0; i < 50 && WssTunnel.IsProcessAlive(); i++) Thread.Sleep(100);
            Assert.StartsWith("dead exit=137", WssTunnel.DescribeDeath());

            var again = WssTunnel.EnsureAlive();
            Assert.True(again.Ok, again.Msg);
            Assert.True(WssTunnel.IsProcessAlive());
            // The revived process gets the same arguments with its new port.
            Assert.Equal(Expected(again.LocalPort), File.ReadAllText(Path.Combine(tools, "args")).Trim());
        }
        finally { WssTunnel.Stop(); }
    }
}
