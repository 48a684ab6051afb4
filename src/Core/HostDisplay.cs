using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PelviLio.Core;

/// <summary>
/// 界面与日志只展示数字 IP：端点里的域名先查已知表再做 DNS 解析，日志里的节点域名同样替换。
/// </summary>
public static class HostDisplay
{
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["node01.exitline.example"] = "203.0.113.11",
        ["node02.exitline.example"] = "203.0.113.12",
        ["node03.exitline.example"] = "203.0.113.13",
    };

    private static readonly Regex DomainRx = new(
        @"(?i)\b([a-z0-9-]+\.)*exitline\.example\b",
        RegexOptions.Compiled);

    public static string ToIp(string hostOrEndpoint)
    {
        if (string.IsNullOrWhiteSpace(hostOrEndpoint)) return hostOrEndpoint ?? "";
        var s = hostOrEndpoint.Trim();

        // host:port
        string? port = null;
        var host = s;
        var ci = s.LastIndexOf(':');
        if (ci > 0 && ci < s.Length - 1 && int.TryParse(s[(ci + 1)..], out _) && !s.StartsWith("["))
        {
            host = s[..ci];
            port = s[(ci + 1)..];
        }
        host = host.Trim().Trim('[', ']');

        if (IPAddress.TryParse(host, out _))
            return port == null ? host : $"{host}:{port}";

        if (Known.TryGetValue(host, out var known))
            return port == null ? known : $"{known}:{port}";

        try
        {
            // Blocking DNS lookup that takes the first IPv4. On failure or no IPv4, the name is
            // returned as given.
            foreach (var ip in Dns.GetHostAddresses(host))
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return port == null ? ip.ToString() : $"{ip}:{port}";
        }
        catch { }

        return port == null ? host : $"{host}:{port}";
    }

    public static string SanitizeLog(string line)
    {
        if (string.IsNullOrEmpty(line)) return line;
        // Only names under the one matched domain are replaced. Each match not in Known costs a
        // DNS lookup.
        return DomainRx.Replace(line, m =>
        {
            var h = m.Value;
            if (Known.TryGetValue(h, out var ip)) return ip;
            try
            {
                foreach (var a in Dns.GetHostAddresses(h))
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                        return a.ToString();
            }
            catch { }
            // An unresolvable name is replaced by a generic word so it never reaches the log.
            return "节点";
        });
    }
}
