using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelviLio.Core;

/// <summary>
/// One shared wstunnel client per process; Gate guards the process handle and the remembered Start
/// arguments.
/// </summary>
public static class WssTunnel
{
    private static readonly object Gate = new();
    private static readonly object LogGate = new();   // stdout / stderr 各自线程回调, 追加日志须串行
    private static Process? _proc;
    private static StreamWriter? _stdinKeepAlive;
    private static string?  _logPath;
    private static int     _localPort;
    private static string? _lastHost;
    /// <summary>
    /// These defaults match the fallbacks Start applies to a non-positive port or blank path.
    /// </summary>
    private static int     _lastPort = 443;
    private static string  _lastPath = "kvpnwss2026";

    public static int LocalPort => _localPort;
    public static string LastError { get; private set; } = "";
    public static int    LastExitCode { get; private set; } = -1;

    public static string BinPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALTAVIO", "tools", "wstunnel.exe");

    /// <summary>wstunnel 标准输出/错误日志(崩溃时能在这里看到原因)。</summary>
    private static string LogPath
    {
        get
        {
            // The log path is computed once, and the logs folder is created on first use.
            if (!string.IsNullOrEmpty(_logPath)) return _logPath!;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALTAVIO", "logs");
            Directory.CreateDirectory(dir);
            _logPath = Path.Combine(dir, "wstunnel.log");
            return _logPath;
        }
    }

    public static bool IsAvailable() => File.Exists(BinPath);

    /// <summary>wstunnel 子进程当前是否还活着。</summary>
    public static bool IsProcessAlive()
    {
        lock (Gate)
        {
            // HasExited can throw for a process that never started, so that case counts as not
            // alive.
            try { return _proc != null && !_proc.HasExited; }
            catch { return false; }
        }
    }

    /// <summary>确保 wstunnel.exe 就绪: 优先复制随发行包附带的 tools/wstunnel.exe,否则从 GitHub 下载。</summary>
    public static (bool Ok, string Msg) EnsureBinary()
    {
        try
        {
            // A file of 100,000 bytes or less is treated as incomplete and fetched again.
            if (IsAvailable() && new FileInfo(BinPath).Length > 100_000) return (true, BinPath);
            Directory.CreateDirectory(Path.GetDirectoryName(BinPath)!);

            // 内置优先(离线可用; 也便于你自行替换为可信构建)
            var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "wstunnel.exe");
            if (File.Exists(bundled))
            {
                File.Copy(bundled, BinPath, overwrite: true);
                return (true, BinPath);
            }

            // 否则从 GitHub 下载
            string url = "https://github.com/erebe/wstunnel/releases/download/v10.7.1/wstunnel_10.7.1_windows_amd64.tar.gz";
            string tgz = Path.Combine(Path.GetTempPath(), "daltavio-wstunnel.tgz");

            using (var http = NetHttp.Create(TimeSpan.FromSeconds(90)))
            {
                var data = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                File.WriteAllBytes(tgz, data);
            }

            // 用系统自带的 tar 解压 (Windows 10 1803+ 内置)
            string outDir = Path.Combine(Path.GetTempPath(), "daltavio-wstunnel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            var tar = new ProcessStartInfo("tar")
            {
                Arguments = $"-xzf \"{tgz}\" -C \"{outDir}\"",
                UseShellExecute = false, CreateNoWindow = true
            };
            // The outcome of tar is judged only by whether wstunnel.exe turns up below; extraction
            // is capped at 60 s.
            using (var tarProc = Process.Start(tar)) tarProc?.WaitForExit(60000);

            var exes = Directory.GetFiles(outDir, "wstunnel.exe", SearchOption.AllDirectories);
            if (exes.Length == 0) return (false, "wstunnel 压缩包内未找到 exe");
            // When several copies exist, the first match is used.
            File.Copy(exes[0], BinPath, overwrite: true);
            try { Directory.Delete(outDir, recursive: true); } catch { }
            try { File.Delete(tgz); } catch { }
            return (true, BinPath);
        }
        catch (Exception ex) { return (false, "准备伪装组件失败: " + ex.Message); }
    }

    /// <summary>选一个本机空闲 UDP 端口，供 WireGuard 当作 Endpoint 端口。</summary>
    public static int PickLocalUdpPort()
    {
        // Binding to port 0 lets the OS choose; the socket closes on return, so the port is free
        // again until wstunnel binds it.
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>启动 wstunnel 客户端: 监听本地 UDP, 把 UDP 经 WSS(:443) 隧道到服务端 => 绕开运营商对 UDP 的封锁</summary>
    public static (bool Ok, string Msg, int LocalPort) Start(string serverHostOrIp, int wssPort, string pathPrefix)
    {
        lock (Gate)
        {
            // Any previous tunnel is stopped first, so at most one child runs; this also kills
            // other processes named wstunnel.
            StopUnlocked();
            LastError = "";
            LastExitCode = -1;
            // The normalized arguments are kept so EnsureAlive can restart with the same settings.
            _lastHost = serverHostOrIp;
            _lastPort = wssPort <= 0 ? 443 : wssPort;
            _lastPath = string.IsNullOrWhiteSpace(pathPrefix) ? "kvpnwss2026" : pathPrefix.Trim();

            var (ok, path) = EnsureBinary();
            if (!ok) return (false, path, 0);

            _localPort = PickLocalUdpPort();

            // The /32 route to the server is added before connecting, so the WSS traffic keeps
            // using the physical gateway instead of entering the tunnel it carries.
            EnsureHostRoute(serverHostOrIp);

            try
            {
                // 新日志: 每次启动覆盖, 保证排错时看到的是当前这次的输出
                try { File.WriteAllText(LogPath, ""); } catch { }

                var psi = new ProcessStartInfo
                {
                    FileName  = BinPath,
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    WorkingDirectory = Path.GetDirectoryName(BinPath) ?? "",
                };
                psi.ArgumentList.Add("client");
                psi.ArgumentList.Add("-P");
                psi.ArgumentList.Add(_lastPath);
                psi.ArgumentList.Add("-L");
                psi.ArgumentList.Add($"udp://127.0.0.1:{_localPort}:127.0.0.1:51820?timeout_sec=0");
                psi.ArgumentList.Add($"wss://{serverHostOrIp}:{_lastPort}");

                // 强制无颜色/日志格式化输出，便于记录与解析
                try
                {
                    psi.Environment.Remove("NO_COLOR");
                    psi.Environment.Remove("FORCE_COLOR");
                    psi.Environment["NO_COLOR"] = "true";
                    psi.Environment["RUST_LOG"] = "info";
                }
                catch { }

                _proc = Process.Start(psi);
                if (_proc == null) return (false, "wstunnel 未能启动", 0);

                try
                {
                    // The redirected stdin stays open for the child's lifetime and is closed first
                    // in StopUnlocked.
                    _stdinKeepAlive = _proc.StandardInput;
                    _stdinKeepAlive.AutoFlush = true;
                }
                catch { }

                _proc.OutputDataReceived += (_, e) => AppendLogLine(e.Data);
                // LastError holds the latest non-empty stderr line and is written from the reader
                // thread.
                _proc.ErrorDataReceived  += (_, e) => { AppendLogLine(e.Data); if (!string.IsNullOrEmpty(e.Data)) LastError = e.Data!; };
                _proc.BeginOutputReadLine();
                _proc.BeginErrorReadLine();

                // 等本地 UDP 被 wstunnel 真正绑定(最多 3s)
                for (int i = 0; i < 30; i++)
                {
                    if (_proc.HasExited) break;
                    if (IsUdpPortBound(_localPort)) break;
                    Thread.Sleep(100);
                }
                // 再等进程站稳 (给它 800ms 时间暴露错误)
                for (int i = 0; i < 8 && !_proc.HasExited; i++)
                    Thread.Sleep(100);

                if (_proc.HasExited)
                {
                    LastExitCode = _proc.ExitCode;
                    // On an early exit, the last 8 log lines replace the single stderr line.
                    LastError    = TailLog(8);
                    return (false, $"wstunnel 启动后立即退出(exit={LastExitCode}" +
                           (string.IsNullOrEmpty(LastError) ? "" : ", " + TrimErr(LastError)) + ")", 0);
                }
                return (true, $"WSS 本地口 {_localPort} -> {serverHostOrIp}:{_lastPort}", _localPort);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return (false, ex.Message, 0);
            }
        }
    }

    /// <summary>若 wstunnel 子进程已退出，用上次 Start 参数重拉（供看门狗在隧道掉线时恢复）。</summary>
    public static (bool Ok, string Msg, int LocalPort) EnsureAlive()
    {
        lock (Gate)
        {
            // The lock is released before Start, which takes it again itself.
            if (_proc != null && !_proc.HasExited)
                return (true, "alive", _localPort);
        }
        if (string.IsNullOrEmpty(_lastHost))
            return (false, "无上次 WSS 参数", 0);
        // A restart picks a new local port, so callers must use the port that is returned.
        return Start(_lastHost!, _lastPort, _lastPath);
    }

    /// <summary>wstunnel 进程最后一次异常退出后，给一条人能看懂的死因线索(alive / 退出码+最后一行错误)。</summary>
    public static string DescribeDeath()
    {
        lock (Gate)
        {
            if (_proc != null && !_proc.HasExited) return "alive";
            int code = LastExitCode;
            // Reading ExitCode can throw; LastExitCode is the fallback.
            try { if (_proc != null) code = _proc.ExitCode; } catch { }
            string tail = TrimErr(string.IsNullOrEmpty(LastError) ? TailLog(6) : LastError);
            return $"dead exit={code}" + (string.IsNullOrEmpty(tail) ? "" : " " + tail);
        }
    }

    public static void Stop()
    {
        lock (Gate) StopUnlocked();
    }

    private static void StopUnlocked()
    {
        try { _stdinKeepAlive?.Close(); } catch { }
        _stdinKeepAlive = null;
        try
        {
            if (_proc != null && !_proc.HasExited)
            {
                // Kills the whole process tree and waits at most 3 s.
                _proc.Kill(entireProcessTree: true);
                _proc.WaitForExit(3000);
            }
        }
        catch { }
        _proc?.Dispose();
        _proc = null;

        // 清掉可能残留的 wstunnel.exe (上次异常退出的子孙进程)
        try
        {
            // Kills every process with this name on the machine, not only ones started here.
            foreach (var p in Process.GetProcessesByName("wstunnel"))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                p.Dispose();
            }
        }
        catch { }
    }

    // ───────────────── 日志 / 辅助 ─────────────────

    /// <summary>追加一行 wstunnel 输出到日志文件 (崩溃原因就靠它追溯)</summary>
    private static void AppendLogLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        try { lock (LogGate) File.AppendAllText(LogPath, line + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
    }

    /// <summary>取日志最后几行(拼成一行,供写进状态/提示)</summary>
    private static string TailLog(int lines)
    {
        try
        {
            if (!File.Exists(LogPath)) return "";
            var all = File.ReadAllLines(LogPath);
            if (all.Length == 0) return "";
            int start = Math.Max(0, all.Length - lines);
            return string.Join(" | ", all, start, all.Length - start);
        }
        catch { return ""; }
    }

    /// <summary>把多行错误压成一行, 避免状态文字里换行</summary>
    private static string TrimErr(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // Keeps 220 characters and appends an ellipsis.
        if (s.Length > 220) s = s.Substring(0, 220) + "…";
        return s;
    }

    /// <summary>尝试绑定该 UDP 端口, 能绑定说明进程还没真正监听上 (也可能被别的进程抢占)</summary>
    private static bool IsUdpPortBound(int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A successful bind means nothing is listening on that loopback port yet.
            s.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return false; // 能绑定 => 进程没在监听
        }
        catch (SocketException) { return true; } // 绑定失败 => 有进程在监听(就是 wstunnel 自己)
        catch { return false; }
    }

    /// <summary>确保到服务端的公网 IP 固定走原物理网关(WG 半分割默认路由之上再压一条 /32)</summary>
    public static void EnsureHostRoute(string host, bool forceReplace = false)
    {
        try
        {
            // Without an IPv4 address or a physical gateway, no route is added.
            if (!TryResolveIpv4(host, out var destIp)) return;
            if (!TryPickPhysicalGateway(out var physGw, out var physIf)) return;

            string ip = destIp!.ToString();
            string existing = RunRouteCapture($"print {ip}");
            // Any route print output that mentions the IP counts as an existing route unless
            // forceReplace is set.
            if (!string.IsNullOrEmpty(existing) &&
                existing.IndexOf(ip, StringComparison.OrdinalIgnoreCase) >= 0 &&
                !forceReplace)
                return;

            string add = $"add {ip} mask 255.255.255.255 {physGw} metric 1";
            // An index of 0 means unknown, so the interface is left to route.
            if (physIf > 0) add += $" if {physIf}";
            RunRoute(add);
        }
        catch { }
    }

    private static bool TryResolveIpv4(string host, out IPAddress? ip)
    {
        ip = null;
        if (string.IsNullOrWhiteSpace(host)) return false;
        // An IPv4 literal skips DNS; otherwise the first IPv4 answer is used, and IPv6-only hosts
        // get no route.
        if (IPAddress.TryParse(host, out var literal) && literal.AddressFamily == AddressFamily.InterNetwork)
        {
            ip = literal;
            return true;
        }
        foreach (var a in Dns.GetHostAddresses(host))
        {
            if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; return true; }
        }
        return false;
    }

    /// <summary>跳过 WireGuard/Wintun，取有上联的网关。</summary>
    private static bool TryPickPhysicalGateway(out IPAddress? gw, out int ifIndex)
    {
        gw = null;
        ifIndex = 0;
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            var nm = ni.Name + " " + ni.Description;
            // Tunnel adapters are skipped so the chosen gateway is never the tunnel itself.
            if (nm.IndexOf("WireGuard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nm.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nm.IndexOf("DALTAVIO", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;

            var props = ni.GetIPProperties();
            var v4    = props.GetIPv4Properties();
            // The first usable IPv4 gateway, in enumeration order, wins.
            foreach (var gway in props.GatewayAddresses)
            {
                if (gway.Address == null) continue;
                if (gway.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(gway.Address)) continue;
                gw = gway.Address;
                ifIndex = v4 != null ? v4.Index : 0;
                return true;
            }
        }
        return false;
    }

    private static void RunRoute(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("route")
            {
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            using var p = Process.Start(psi);
            // The result is ignored, and the wait is capped at 4 s.
            p?.WaitForExit(4000);
        }
        catch { }
    }

    private static string RunRouteCapture(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("route")
            {
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return "";
            // On any failure the text is empty, which EnsureHostRoute treats as no existing route.
            string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(4000);
            return outp;
        }
        catch { return ""; }
    }
}
