/*
 * Gets a WireGuard client onto the machine and drives its tunnel service. EnsureInstalledAsync
 * checks for an installed wireguard.exe, then for an MSI shipped beside the app, then downloads
 * one, and passes the result to InstallSilent, which runs msiexec quietly and polls for the
 * executable. After login, WriteConf saves the received config with a local Endpoint,
 * InstallTunnel registers it as a service via wireguard.exe, and UninstallTunnel removes it by
 * name. Most failures come back as (ok, msg) tuples instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace PelviLio.Core;

// WireGuard 安装助手
// 首次连接时检测 wireguard.exe，未安装则从内置 MSI 或云端下载后静默安装
public static class WgInstallHelper
{
    /// <summary>
    /// Fixed path under Program Files; IsInstalled, InstalledVersion and RunWireGuard all depend on
    /// it, so an install elsewhere counts as absent.
    /// </summary>
    private static readonly string WgExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");

    public static bool IsInstalled() => File.Exists(WgExe);

    public static string InstalledVersion()
    {
        try
        {
            if (!File.Exists(WgExe)) return "";
            // An empty string covers a missing file, no version resource or any read error;
            // InstallSilent treats empty as not a 0.5.x version.
            return FileVersionInfo.GetVersionInfo(WgExe).FileVersion ?? "";
        }
        catch { return ""; }
    }

    // 查找打包进安装程序的 WireGuard MSI
    public static string? FindBundledMsi()
    {
        // Candidate folders are the executable's folder, the app base directory and the working
        // directory, in that order; the same folder may appear twice, which only repeats the
        // checks.
        var dirs = new List<string>();
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(exeDir)) dirs.Add(exeDir);
        }
        catch { }
        dirs.Add(AppContext.BaseDirectory);
        try { dirs.Add(Directory.GetCurrentDirectory()); } catch { }

        var names = new[]
        {
            Path.Combine("installers","wireguard-amd64-0.5.3.msi"),
            "wireguard-amd64-0.5.3.msi",
            Path.Combine("installers","wireguard-amd64.msi"),
            "wireguard-amd64.msi",
            Path.Combine("installers","wireguard-amd64-1.1.msi")
        };
        // Every name is tried in the first folder before moving on, so a 1.1 MSI next to the exe
        // wins over a 0.5.3 one in the working directory.
        foreach (var d in dirs)
        {
            if (string.IsNullOrEmpty(d)) continue;
            foreach (var n in names)
            {
                var p = Path.Combine(d, n);
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }

    public static (bool ok, string msg) InstallSilent(string? msiPath = null, int timeoutMs = 180000, bool forceReinstall = false)
    {
        // A version starting "0.5." is accepted as is; otherwise a reinstall happens only when the
        // bundled MSI path contains "0.5.3", else the current version is reported as success. With
        // forceReinstall true this whole check is skipped.
        if (IsInstalled() && !forceReinstall)
        {
            var v = InstalledVersion();
            if (!string.IsNullOrEmpty(v) && v.StartsWith("0.5.", StringComparison.Ordinal))
                return (true, $"WireGuard {v} 已安装");
            var bundled = FindBundledMsi();
            if (bundled != null && bundled.IndexOf("0.5.3", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                forceReinstall = true;
                msiPath = bundled;
            }
            else
                return (true, $"WireGuard 已安装 ({v})");
        }
        // A caller-supplied path is used even when a bundled MSI exists; null falls back to the
        // bundled search.
        var msi = msiPath ?? FindBundledMsi();
        if (msi == null || !File.Exists(msi))
            return (false, "安装包内未找到 WireGuard 驱动（0.5.3）");

        var log = Path.Combine(Path.GetTempPath(), "daltavio-wg-install.log");
        // The verbose log goes to the temp folder so its path can be shown in the failure
        // messages.
        var args = $"/i \"{msi}\" /qn /norestart DO_NOT_LAUNCH=1 /l*v \"{log}\"";
        using var p = Process.Start(new ProcessStartInfo("msiexec.exe", args)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
        if (p == null) return (false, "无法启动 msiexec");
        if (!p.WaitForExit(timeoutMs))
        {
            // Kill(true) ends the whole process tree; if killing fails, the timeout is still
            // reported.
            try { p.Kill(true); } catch { }
            return (false, $"WireGuard 安装超时，日志: {log}");
        }
        // Exit codes 0 and 3010 both count as success; any other code fails with the log path.
        if (p.ExitCode != 0 && p.ExitCode != 3010)
            return (false, $"WireGuard 安装失败 (代码 {p.ExitCode})，日志: {log}");

        // Polls up to 50 times at 500 ms, about 25 seconds, because the executable can appear
        // after msiexec has exited.
        for (int i = 0; i < 50; i++)
        {
            if (IsInstalled()) return (true, $"WireGuard {InstalledVersion()} 已安装（推荐 0.5.3）");
            Thread.Sleep(500);
        }
        return (false, "安装完成但未检测到驱动，请重启电脑后再打开");
    }

    public static async Task<(bool ok, string msg)> EnsureInstalledAsync()
    {
        if (IsInstalled())
        {
            return (true, $"WireGuard {InstalledVersion()} 已安装，跳过安装");
        }
        // If the download also yields null, InstallSilent(null) searches for a bundled MSI again
        // and returns the not-found failure; Task.Run keeps the blocking wait off the caller's
        // thread.
        var msi = FindBundledMsi();
        if (msi == null)
        {
            msi = await DownloadMsiAsync();
        }
        return await Task.Run(() => InstallSilent(msi));
    }

    // 隧道配置: 与 wstunnel 的 tools/ logs/ 同在 LocalApplicationData\DALTAVIO, 文件名即隧道名 DALTAVIO
    public static readonly string ConfPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALTAVIO", "DALTAVIO.conf");

    // 写入登录下发的配置, 在 [Peer] 下加上指向本地 wstunnel 的 Endpoint
    public static string WriteConf(string wgConf, int localPort)
    {
        // Carriage returns are stripped so lines split cleanly; the file is rejoined with CRLF.
        var lines = wgConf.Replace("\r", "").Split('\n').ToList();
        var peer = lines.FindIndex(l => l.Trim().Equals("[Peer]", StringComparison.OrdinalIgnoreCase));
        // The Endpoint goes right after the first [Peer] header; with no [Peer], FindIndex gives
        // -1 and the line lands at the top of the file.
        lines.Insert(peer + 1, $"Endpoint = 127.0.0.1:{localPort}");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfPath)!);
        File.WriteAllText(ConfPath, string.Join("\r\n", lines));
        return ConfPath;
    }

    // 取 [Interface] 段的 DNS 值 (供 DnsRedirectGuard.Apply)
    public static string InterfaceDns(string wgConf)
    {
        bool inInterface = false;
        foreach (var raw in wgConf.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith('[')) inInterface = l.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
            var kv = l.Split('=', 2);
            if (inInterface && kv.Length == 2 && kv[0].Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase))
                return kv[1].Trim();
        }
        return "";
    }

    public static (bool ok, string msg) InstallTunnel(string confPath) =>
        RunWireGuard($"/installtunnelservice \"{confPath}\"");

    public static (bool ok, string msg) UninstallTunnel() =>
        RunWireGuard("/uninstalltunnelservice DALTAVIO");

    private static (bool ok, string msg) RunWireGuard(string args, int timeoutMs = 30000)
    {
        // Any exception, such as wireguard.exe not being present, becomes a failure message
        // instead of propagating.
        try
        {
            using var p = Process.Start(new ProcessStartInfo(WgExe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (p == null) return (false, "无法启动 wireguard.exe");
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (false, $"wireguard {args} 超时");
            }
            return p.ExitCode == 0
                ? (true, $"wireguard {args} 完成")
                : (false, $"wireguard {args} 失败 (代码 {p.ExitCode})");
        }
        catch (Exception e) { return (false, $"wireguard {args} 失败: {e.Message}"); }
    }

    private static async Task<string?> DownloadMsiAsync()
    {
        var dest = Path.Combine(Path.GetTempPath(), "daltavio-wireguard-amd64-0.5.3.msi");
        var urls = new[]
        {
            "https://www.downloads.example/downloads/wireguard-amd64-0.5.3.msi",
            "https://www.downloads.example/downloads/wireguard-amd64.msi",
            "https://download.wireguard.com/windows-client/wireguard-amd64-0.5.3.msi"
        };
        using var http = NetHttp.Create(TimeSpan.FromMinutes(3));
        // URLs are tried in order; a body of 100,000 bytes or less is rejected, any error moves on
        // to the next URL, and a success overwrites the same temp file.
        foreach (var u in urls)
        {
            try
            {
                var bytes = await http.GetByteArrayAsync(u);
                if (bytes != null && bytes.Length > 100_000)
                {
                    File.WriteAllBytes(dest, bytes);
                    return dest;
                }
            }
            catch { }
        }
        // Null when every URL fails; EnsureInstalledAsync still passes it on to InstallSilent.
        return null;
    }
}
