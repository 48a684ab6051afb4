/*
 * Logs in by posting the username, password and device identifier to the account API, and turns
 * the JSON reply into a LoginInfo. On failure, Error holds a language key instead of an exception.
 * LoginAsync does the network call and passes the body to ParseLogin, which tests can call
 * directly with JSON. ExitIpAsync separately asks the same API base for the caller's address and
 * keeps only IPv4. Every public method catches exceptions and returns a failure value rather than
 * throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PelviLio.Core;

public class LoginInfo
{
    public bool Ok { get; set; }
    public string? Error { get; set; }   // Lang 键: AuthFail / DeviceLimit / WrongLauncher / NoLine / ConfigFail / ApiFail
    public string? Ip { get; set; }
    public int DaysLeft { get; set; }
    public string? Expire { get; set; }
    public string? Server { get; set; }
    public int WssPort { get; set; }
    public string? WssPath { get; set; }
    public string? Mode { get; set; }
    public string? WgConf { get; set; }
}

/// <summary>账号登录 / 出口 IP 查询 API</summary>
public static class AccountApi
{
    /// <summary>
    /// One client is shared by both requests instead of being created per call.
    /// </summary>
    private static readonly HttpClient Http = NetHttp.Create(TimeSpan.FromSeconds(10));

    public static async Task<LoginInfo> LoginAsync(string username, string password)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { u = username, p = password, d = DeviceId.Get(), app = "ins" });
            var c = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(Config.ApiBase + "/api/login.php", c);
            // The HTTP status is not checked, so a non-JSON error page becomes ApiFail through
            // ParseLogin's catch.
            return ParseLogin(await resp.Content.ReadAsStringAsync());
        }
        catch { return new LoginInfo { Error = "ApiFail" }; }
    }

    // 解析登录应答 (无网络, 供测试直接喂 JSON)
    public static LoginInfo ParseLogin(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string? Str(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // An absent field gives 0, but a present non-numeric or out-of-range value makes
            // GetInt32 throw, which the outer catch reports as ApiFail.
            int Num(string name) => root.TryGetProperty(name, out var v) ? v.GetInt32() : 0;

            // Only a JSON true counts as success, so "ok":1 or "ok":"true" take the error branch;
            // for example {"error":"device_limit"} gives DeviceLimit, and a missing or unknown
            // code gives ApiFail.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return new LoginInfo
                {
                    Error = Str("error") switch
                    {
                        "auth" => "AuthFail",
                        "device_limit" => "DeviceLimit",
                        "wrong_launcher" => "WrongLauncher",
                        "no_line" => "NoLine",
                        _ => "ApiFail",
                    }
                };

            var info = new LoginInfo
            {
                Ok       = true,
                Ip       = Str("ip"),
                DaysLeft = Num("days_left"),
                Expire   = Str("expire"),
                Server   = Str("server"),
                WssPort  = Num("wss_port"),
                WssPath  = Str("wss_path"),
                Mode     = Str("mode"),
                WgConf   = Str("wg_conf"),
            };
            // Both wg_conf and server must be non-empty strings; otherwise all parsed fields are
            // dropped and a fresh LoginInfo with Ok false and ConfigFail is returned.
            if (string.IsNullOrEmpty(info.WgConf) || string.IsNullOrEmpty(info.Server))
                return new LoginInfo { Error = "ConfigFail" };
            return info;
        }
        catch { return new LoginInfo { Error = "ApiFail" }; }
    }

    /// <summary>出口 IP: 应答正文即调用方的 IPv4; 取不到返回 null</summary>
    public static async Task<string?> ExitIpAsync()
    {
        try
        {
            var s = (await Http.GetStringAsync(Config.ApiBase + "/api/myip.php")).Trim();
            return IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork ? s : null;
        }
        catch { return null; }
    }
}
