/*
 * Turns off a per-user Windows system proxy that points at this machine and tells WinINet to
 * reload its settings. It returns a message describing the change or the error, or null when
 * nothing was changed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace PelviLio.Core;

/// <summary>
/// 如果系统代理指向本机临时 listener (例如 127.0.0.1:7897),
/// 进程退出后端口消失但 HKCU 注册表没清, 浏览器会"找不到网页"。
/// 检测: 系统代理指向 127.0.0.1 / localhost -> 直接关掉, 走直连。
/// 同时调 InternetSetOption 通知当前进程的网络视图即时刷新。
/// </summary>
public static class SystemProxy
{
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(
        IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

    /// <summary>修复本地代理失联。返回 null 表示不需要干预。</summary>
    public static string? DisableLocalClashProxy()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            if (k is null) return null;

            // A missing ProxyEnable counts as 0, so only an enabled proxy with a non-blank server
            // goes on.
            int enable = Convert.ToInt32(k.GetValue("ProxyEnable") ?? 0);
            string server = k.GetValue("ProxyServer") as string ?? "";
            if (enable != 1 || string.IsNullOrWhiteSpace(server)) return null;

            string lower = server.ToLowerInvariant();
            bool local = lower.Contains("127.0.0.1") || lower.Contains("localhost") || lower.StartsWith("::1");
            if (!local) return null;

            k.SetValue("ProxyEnable", 0);
            // Settings-changed is sent first and refresh second, with no buffer, to apply the new
            // registry value.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            return $"已关闭残留系统代理: {server}";
        }
        catch (Exception e)
        {
            return $"检测系统代理失败: {e.Message}";
        }
    }
}
