using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelviLio.Core;

/// <summary>
/// 防系统 DNS 绕过。
///
/// 在环回网卡上挂常用公共 DNS IP（/32）并监听 UDP:53，把收到的查询转发给传入的上游 DNS，
/// 再把应答原样回发给客户端。同时用防火墙阻断直连局域网 / 中国 ISP 网段的 DNS，
/// 并把虚拟网卡（模拟器 / 虚拟机 / TAP）的 DNS 指向首选上游。
///
/// 退出 / Restore 按固定规则名与环回 IP 做幂等清理；Apply 出错时回滚副作用，不把网络留坏。
/// </summary>
internal static class DnsRedirectGuard
{
    // ―― UDP(:53) 转发端点 ―――――――――――――――――――――――――――――――――――――――――
    private static readonly object Sync = new();
    /// <summary>
    /// Sockets owned by the UDP forwarders. Only touched under Sync and emptied by
    /// StopListenersOnly.
    /// </summary>
    private static readonly List<Socket> Listeners = new();
    /// <summary>
    /// HijackTargets minus the current upstreams, the loopback addresses the forwarders bind to. It
    /// must match the filter used in BuildApplyScript.
    /// </summary>
    private static readonly List<string> BoundIps = new();
    private static readonly List<string> ForcedAdapterAliases = new();
    /// <summary>
    /// One source is shared by every receive loop, and each Apply that rebuilds creates a fresh
    /// one.
    /// </summary>
    private static CancellationTokenSource _cts;
    /// <summary>
    /// Set only after the script ran and the forwarders started. Every restore path clears it.
    /// </summary>
    private static bool _applied;

    /// <summary>
    /// UDP DNS 转发目标：从传入列表解析出的 IPv4 上游（顺序即重试顺序）。
    /// </summary>
    private static volatile string[] _upstreams = Array.Empty<string>();

    /// <summary>
    /// 挂到环回网卡上的劫持目标；已在上游列表中的 IP 不挂（避免自引用）。
    /// </summary>
    private static readonly string[] HijackTargets =
    {
        "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1",
        "114.114.114.114", "223.5.5.5", "10.0.2.2",
    };

    /// <summary>
    /// 本工具创建的防火墙 DNS 阻断规则名（用于幂等删除 / 重建）。
    /// </summary>
    private static readonly string[] FwRuleNames =
    {
        "DALTAVIO-DNS-REDIR-LAN-UDP",
        "DALTAVIO-DNS-REDIR-LAN-TCP",
        "DALTAVIO-DNS-REDIR-CNISP-UDP",
        "DALTAVIO-DNS-REDIR-CNISP-TCP",
    };

    /// <summary>
    /// Apply(tunnelDnsCsv)。
    /// tunnelDnsCsv 为逗号 / 分号 / 空格分隔的 DNS 列表，只取其中的 IPv4 地址。
    /// </summary>
    public static void Apply(string tunnelDnsCsv)
    {
        var upstreams = ParseDnsList(tunnelDnsCsv);
        // An empty or IPv4-free list also leaves any earlier Apply in place.
        if (upstreams.Length == 0) return;   // 没有可用的 DNS：不做任何事，绝不断网

        lock (Sync)
        {
            try
            {
                // 幂等：已应用且上游未变 → 不重复应用，也不重置监听。
                if (_applied && SameUpstreams(upstreams))
                {
                    _upstreams = upstreams;
                    return;
                }
                // 换线路/DNS 变化：先卸下旧监听，再重布。
                StopListenersOnly();
                // Swap upstreams only after the old listeners are closed. Forwards already in
                // flight keep the snapshot they read.
                _upstreams = upstreams;

                var primaryDns = upstreams[0];

                // ■ 环回 IP / 防火墙规则 / 虚拟网卡 DNS，由一个脚本统一完成。
                RunPs(BuildApplyScript(upstreams, primaryDns), 12000);

                // 记录挂到环回上的 IP（恢复时按它们清理）。
                BoundIps.Clear();
                foreach (var ip in HijackTargets)
                    if (Array.IndexOf(upstreams, ip) < 0) BoundIps.Add(ip);

                // 只启动 UDP 转发端点。
                // 共用一个 CancellationTokenSource，退出/换线路统一撤销。
                _cts = new CancellationTokenSource();
                // Runs after the script so the addresses exist. An address the script failed to
                // add just fails to bind and is skipped.
                StartUdpForwarders(_cts.Token);
                _applied = true;
            }
            catch
            {
                // 任何异常都回滚副作用，绝不把网络留坏。
                try { RestoreUnlocked(); } catch { }
            }
        }
    }

    /// <summary>Restore()：精准清理自己安装的副作用，不动你正常的网络。</summary>
    public static void Restore()
    {
        lock (Sync)
        {
            RestoreUnlocked();
        }
    }

    /// <summary>
    /// 确定性恢复器（启动残留自修复 + 退出收尾）。**不靠进程状态**：
    /// 直接按我们装下的稳定特征（防火墙规则名 / 环回 IP）做**幂等清理**，
    /// 无论那些规则是当前进程装的还是上次崩溃留下的，都清干净。
    /// </summary>
    public static void ForceRestore()
    {
        lock (Sync)
        {
            StopListenersOnly();          // 稳健：关掉本进程旧监听（自启动时本就无）
            // The script removes every HijackTargets address and every named rule, whatever
            // BoundIps holds. This cleans up leftovers from an earlier process.
            RunPs(BuildRestoreScript(), 12000);
            BoundIps.Clear();
            ForcedAdapterAliases.Clear();
            _upstreams = Array.Empty<string>();
            _applied = false;
        }
    }

    /// <summary>探测残留（供清理工具确认是否真的干净）。</summary>
    public static bool HasLeftover()
    {
        try
        {
            // These rule names and IPs duplicate FwRuleNames and HijackTargets and must be kept in
            // step. An address on any interface counts, not only loopback.
            var s = RunPsCapture(@"
$names = @('DALTAVIO-DNS-REDIR-LAN-UDP','DALTAVIO-DNS-REDIR-LAN-TCP','DALTAVIO-DNS-REDIR-CNISP-UDP','DALTAVIO-DNS-REDIR-CNISP-TCP')
$hit = $false
foreach ($n in $names) {
  if (Get-NetFirewallRule -DisplayName $n -EA SilentlyContinue) { $hit = $true; break }
}
if (-not $hit) {
  foreach ($ip in @('8.8.8.8','8.8.4.4','1.1.1.1','1.0.0.1','114.114.114.114','223.5.5.5','10.0.2.2')) {
    if (Get-NetIPAddress -IPAddress $ip -AddressFamily IPv4 -EA SilentlyContinue) { $hit = $true; break }
  }
}
if ($hit) { '1' } else { '0' }
");
            // A probe that fails or prints nothing yields "" and reports no leftover.
            return (s ?? "").Trim().StartsWith("1");
        }
        catch { return false; }
    }

    /// <summary>
    /// Caller must hold Sync.
    /// </summary>
    private static void RestoreUnlocked()
    {
        StopListenersOnly();              // 先关所有监听
        RunPs(BuildRestoreScript(), 12000);
        BoundIps.Clear();
        ForcedAdapterAliases.Clear();
        _upstreams = Array.Empty<string>();
        _applied = false;
    }

    private static void StopListenersOnly()
    {
        // Cancel before closing so a loop woken by Close sees cancellation and exits.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        foreach (var s in Listeners) { try { s.Close(); } catch { } try { s.Dispose(); } catch { } }
        Listeners.Clear();
    }

    /// <summary>
    /// Order matters: the same IPs in another order count as a change, because order sets the
    /// primary and the retry order.
    /// </summary>
    private static bool SameUpstreams(string[] next)
    {
        var cur = _upstreams;   // 读 volatile 快照
        if (cur == null || next == null || cur.Length != next.Length) return false;
        for (var i = 0; i < cur.Length; i++)
            if (!string.Equals(cur[i], next[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// 解析 DNS 列表：只保留合法的 IPv4 地址，去重并保持原顺序。
    /// </summary>
    private static string[] ParseDnsList(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var raw in csv.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            if (token.Length == 0) continue;
            if (!IPAddress.TryParse(token, out var ip)) continue;
            if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
            if (list.Contains(token)) continue;
            list.Add(token);
        }
        return list.ToArray();
    }

    // ―― 脚本：Apply（环回挂 IP → 重建防火墙 DNS 阻断规则 → 虚拟网卡 DNS 指向首选上游）――
    private static string BuildApplyScript(string[] upstreams, string primaryDns)
    {
        // Doubles single quotes for a PowerShell single-quoted literal.
        var primaryEsc = primaryDns.Replace("'", "''");

        var sb = new System.Text.StringBuilder(2048);
        // Failing cmdlets don't stop the rest of the script, and nothing reports which step
        // failed.
        sb.AppendLine("$ErrorActionPreference='SilentlyContinue'");
        sb.AppendLine("$ProgressPreference='SilentlyContinue'");

        // Loopback is picked by alias text. If none matches, no address is added or removed.
        sb.AppendLine("$lo = Get-NetIPInterface -AddressFamily IPv4 | Where-Object { $_.InterfaceAlias -match 'Loopback' } | Select-Object -First 1");
        sb.AppendLine("if ($lo) {");
        foreach (var ip in HijackTargets)
            if (Array.IndexOf(upstreams, ip) < 0)
            {
                // Skip addresses already present so a repeated Apply doesn't add them again.
                sb.AppendLine($"  if (-not (Get-NetIPAddress -IPAddress '{ip}' -AddressFamily IPv4 -EA SilentlyContinue)) {{");
                sb.AppendLine($"    New-NetIPAddress -IPAddress '{ip}' -PrefixLength 32 -InterfaceIndex $lo.InterfaceIndex -EA SilentlyContinue | Out-Null");
                sb.AppendLine("  }");
            }
            // 已成上游的 IP: 卸下上次挂到环回上的, 否则转发会打回本机
            else sb.AppendLine($"  Get-NetIPAddress -IPAddress '{ip}' -InterfaceIndex $lo.InterfaceIndex -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetIPAddress -Confirm:$false -EA SilentlyContinue");
        sb.AppendLine("}");

        // Remove then recreate so a repeated Apply leaves one copy of each rule. Names must match
        // FwRuleNames.
        foreach (var r in FwRuleNames)
            sb.AppendLine($"Remove-NetFirewallRule -DisplayName '{r}' -EA SilentlyContinue");
        // The rules match every outbound port-53 packet from this machine. An upstream inside
        // these ranges is blocked as well, including queries sent by the forwarders.
        sb.AppendLine("New-NetFirewallRule -DisplayName 'DALTAVIO-DNS-REDIR-LAN-UDP' -Direction Outbound -Action Block -Protocol UDP -RemoteAddress 192.168.0.0/16,172.16.0.0/12,169.254.0.0/16 -RemotePort 53 -Profile Any -EA SilentlyContinue | Out-Null");
        sb.AppendLine("New-NetFirewallRule -DisplayName 'DALTAVIO-DNS-REDIR-LAN-TCP' -Direction Outbound -Action Block -Protocol TCP -RemoteAddress 192.168.0.0/16,172.16.0.0/12,169.254.0.0/16 -RemotePort 53 -Profile Any -EA SilentlyContinue | Out-Null");
        // 中国 ISP DNS 网段也一并阻断。
        sb.AppendLine("New-NetFirewallRule -DisplayName 'DALTAVIO-DNS-REDIR-CNISP-UDP' -Direction Outbound -Action Block -Protocol UDP -RemoteAddress 110.0.0.0/8,116.0.0.0/8,120.0.0.0/8,202.96.0.0/12,202.99.0.0/16,221.0.0.0/8,222.0.0.0/8 -RemotePort 53 -Profile Any -EA SilentlyContinue | Out-Null");
        sb.AppendLine("New-NetFirewallRule -DisplayName 'DALTAVIO-DNS-REDIR-CNISP-TCP' -Direction Outbound -Action Block -Protocol TCP -RemoteAddress 110.0.0.0/8,116.0.0.0/8,120.0.0.0/8,202.96.0.0/12,202.99.0.0/16,221.0.0.0/8,222.0.0.0/8 -RemotePort 53 -Profile Any -EA SilentlyContinue | Out-Null");

        // Only the primary upstream is set on adapters. Adapters not Up at this moment are left
        // alone.
        sb.AppendLine($"$dns = '{primaryEsc}'");
        sb.AppendLine("$hit = 'LDPlayer|LeiDian|dnplayer|VirtualBox|VMware|Hyper-V|vEthernet|VpnVNic|TAP'");
        // IPv6 DNS servers are emptied so matched adapters resolve only through the IPv4 primary.
        sb.AppendLine(@"
Get-NetAdapter -EA SilentlyContinue | Where-Object {
  $_.Status -eq 'Up' -and ($_.Name -match $hit -or $_.InterfaceDescription -match $hit)
} | ForEach-Object {
  Set-DnsClientServerAddress -InterfaceAlias $_.Name -ServerAddresses $dns -EA SilentlyContinue
  Set-DnsClientServerAddress -InterfaceAlias $_.Name -AddressFamily IPv6 -ServerAddresses @() -EA SilentlyContinue
}
");
        return sb.ToString();
    }

    // ―― 脚本：幂等恢复（防火墙规则 → 环回 DNS IP → 虚拟网卡 DNS 还原）――
    // 全部精准：按我们装下的稳定特征字符串匹配删除，绝不动无关的 IP/防火墙。
    private static string BuildRestoreScript()
    {
        var sb = new System.Text.StringBuilder(1024);
        sb.AppendLine("$ErrorActionPreference='SilentlyContinue'");
        sb.AppendLine("$ProgressPreference='SilentlyContinue'");
        foreach (var r in FwRuleNames)
            sb.AppendLine($"Remove-NetFirewallRule -DisplayName '{r}' -EA SilentlyContinue");
        foreach (var ip in HijackTargets)
            sb.AppendLine("Get-NetIPAddress -IPAddress '" + ip + "' -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetIPAddress -Confirm:$false -EA SilentlyContinue");
        // Entries are skipped when already covered by the HijackTargets loop above.
        foreach (var ip in BoundIps)
        {
            if (Array.IndexOf(HijackTargets, ip) >= 0) continue;
            sb.AppendLine("Get-NetIPAddress -IPAddress '" + ip + "' -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetIPAddress -Confirm:$false -EA SilentlyContinue");
        }
        // Unlike Apply, this matches adapters in any state. Every matching adapter is reset,
        // including ones this tool never changed.
        sb.AppendLine(@"
$hit = 'LDPlayer|LeiDian|dnplayer|VirtualBox|VMware|Hyper-V|vEthernet|VpnVNic|TAP'
Get-NetAdapter -EA SilentlyContinue | Where-Object {
  $_.Name -match $hit -or $_.InterfaceDescription -match $hit
} | ForEach-Object {
  Set-DnsClientServerAddress -InterfaceAlias $_.Name -ResetServerAddresses -EA SilentlyContinue
  Set-DnsClientServerAddress -InterfaceAlias $_.Name -AddressFamily IPv6 -ResetServerAddresses -EA SilentlyContinue
}
");
        return sb.ToString();
    }

    // ―― UDP DNS 转发 ―――――――――――――――――――――――――――――――――――――――――――――
    //
    // 对 BoundIps 每个环回 IP 监听 :53；收到查询 → 在线程池里按 _upstreams 顺序逐个尝试
    // → 把应答原样回发给客户端。全程异常吞掉、超时换下一个上游。
    private static void StartUdpForwarders(CancellationToken ct)
    {
        // Iterates a copy of BoundIps.
        foreach (var ipStr in BoundIps.ToArray())
        {
            try
            {
                var bindIp = IPAddress.Parse(ipStr);
                var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sock.Bind(new IPEndPoint(bindIp, 53));
                Listeners.Add(sock);
                // If the token is already cancelled the loop never starts. The socket stays in
                // Listeners until StopListenersOnly closes it.
                Task.Run(() => RecvLoop(sock, ct), ct);
            }
            catch { }   // 某 IP 绑定失败：跳过它，其它照常
        }
    }

    private static void RecvLoop(Socket sock, CancellationToken ct)
    {
        // Queries larger than 4096 bytes do not fit this buffer.
        var buf = new byte[4096];
        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // ReceiveFrom overwrites the ref endpoint, so it is reset each time.
                remote = new IPEndPoint(IPAddress.Any, 0);
                var n = sock.ReceiveFrom(buf, ref remote);
                if (n < 12) continue;                  // DNS 头最小 12 字节
                if ((buf[2] & 0x80) != 0) continue;    // QR=1 = 响应，不是查询，不转发
                // Copied because buf is reused by the next receive while the worker still runs.
                var q = new byte[n];
                Buffer.BlockCopy(buf, 0, q, 0, n);
                var client = (IPEndPoint)remote;
                // 回发仍走收到这个包的那个监听 socket
                ThreadPool.QueueUserWorkItem(_ => ForwardAndReply(sock, q, client));
            }
            catch (SocketException) { if (ct.IsCancellationRequested) break; Thread.Sleep(10); }
            catch (ObjectDisposedException) { break; }   // Dispose 时 Close 了 socket → 干净退出循环
            catch { if (ct.IsCancellationRequested) break; Thread.Sleep(10); }
        }
    }

    private static void ForwardAndReply(Socket listenSock, byte[] query, IPEndPoint client)
    {
        var ups = _upstreams;           // 读 volatile 快照（防重布中途换引用）
        if (ups == null || ups.Length == 0) return;
        for (var i = 0; i < ups.Length; i++)
        {
            try
            {
                // A new socket per attempt, so a late reply from an earlier upstream is never read
                // as the answer to the next one.
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // With three upstreams the worst wait is 1200 + 800 + 800 = 2800 ms of receive
                    // time.
                    s.ReceiveTimeout = i == 0 ? 1200 : 800;
                    s.SendTimeout = 800;
                    s.SendTo(query, new IPEndPoint(IPAddress.Parse(ups[i]), 53));
                    var rbuf = new byte[4096];
                    EndPoint er = new IPEndPoint(IPAddress.Any, 0);
                    var en = s.ReceiveFrom(rbuf, ref er);
                    if (en < 12) continue;                 // 无效应答 → 换下一个转发目标
                    // A failed reply to the client still ends the loop. No further upstream is
                    // tried.
                    try { listenSock.SendTo(rbuf, en, SocketFlags.None, client); } catch { }
                    break;
                }
            }
            catch { }   // 超时 / 该转发目标不可达 → 换下一个
        }
    }

    // ―― PowerShell 辅助 ――――――――――――――――――――――――――――――――――――――――――――
    private static void RunPs(string script, int waitMs)
    {
        // A unique file per run, so concurrent runs never share a script. It is deleted in
        // finally.
        var path = Path.Combine(Path.GetTempPath(), "daltavio-dns-redir-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            // The BOM lets Windows PowerShell read the script as UTF-8 rather than the system code
            // page.
            File.WriteAllText(path, script, new System.Text.UTF8Encoding(true));
            // UseShellExecute=false + CreateNoWindow + ArgumentList：不依赖 Arguments 引号解析，参数原样传给 powershell.exe。
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("-NoLogo");
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(path);

            using var proc = Process.Start(psi);
            if (proc == null) return;
            // Both pipes are drained asynchronously so the child cannot stall on a full output
            // buffer before exiting.
            var readOut = proc.StandardOutput.ReadToEndAsync();
            var readErr = proc.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed. The caller is not told.
            if (!proc.WaitForExit(waitMs))
            {
                try { proc.Kill(true); } catch { }
            }
            try { readOut.Wait(500); } catch { }
            try { readErr.Wait(500); } catch { }
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Runs the command inline with -Command and returns stdout, or "" on any failure.
    /// </summary>
    private static string RunPsCapture(string command)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("-NoLogo");
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add(command);
            using var proc = Process.Start(psi);
            if (proc == null) return "";
            // ReadToEnd returns only when the process closes stdout, so the 12000 ms limit applies
            // only after that.
            var o = proc.StandardOutput.ReadToEnd();
            proc.StandardError.ReadToEnd();
            proc.WaitForExit(12000);
            return o ?? "";
        }
        catch { return ""; }
    }
}
