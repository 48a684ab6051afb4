/*
 * Sends session heartbeat and logout notices, and checks a remote JSON endpoint for a newer
 * release, prompting the user through WPF message boxes. The session calls send the credentials
 * and a device identifier as JSON and swallow every exception, so a network failure never reaches
 * the caller. Update checking runs CheckAsync, compares the reported version with the assembly
 * version through IsNewer, and only when the remote one is higher asks the user and opens the
 * download link in the shell.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PelviLio.Core;

/// <summary>心跳/退出 API 包装(静默容错, 失败不影响主流程)</summary>
public static class SessionApi
{
    /// <summary>
    /// Shared by both session calls; the 8-second timeout bounds how long a heartbeat or logout can
    /// wait.
    /// </summary>
    private static readonly HttpClient Http = NetHttp.Create(TimeSpan.FromSeconds(8));

    public static async Task HeartbeatAsync(string username, string password)
    {
        try
        {
            // The short keys u, p and d form the JSON body, and LogoutAsync sends the same shape.
            var body = JsonSerializer.Serialize(new { u = username, p = password, d = DeviceId.Get() });
            var c = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync("https://www.landatix.example/api/session_heartbeat.php", c);
            // The reply is read and discarded and its status code is not checked, so only
            // transport errors and timeouts end up in the empty catch.
            _ = await resp.Content.ReadAsStringAsync();
        }
        catch { }
    }

    public static async Task LogoutAsync(string username, string password)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { u = username, p = password, d = DeviceId.Get() });
            var c = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync("https://www.landatix.example/api/session_logout.php", c);
            _ = await resp.Content.ReadAsStringAsync();
        }
        catch { }
    }
}

/// <summary>
/// Result of CheckAsync: on failure only Error is set; on success the notes default to empty
/// strings when the server omits them.
/// </summary>
public class UpdateInfo
{
    public bool Ok { get; set; }
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? NotesKo { get; set; }
    public string? NotesZh { get; set; }
    public string? Error { get; set; }
}

public static class UpdateService
{
    private static readonly HttpClient Http = NetHttp.Create(TimeSpan.FromSeconds(12));

    public static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static async Task<UpdateInfo> CheckAsync()
    {
        try
        {
            string txt = await Http.GetStringAsync("https://www.landatix.example/api/update.php?app=ins");
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            // A missing or false "ok" is a failed check; a non-boolean "ok" throws and becomes
            // Error through the catch.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return new UpdateInfo { Ok = false, Error = "check failed" };

            // "version" and "url" are required; if either is missing, GetProperty throws and the
            // catch turns it into a failed result.
            return new UpdateInfo
            {
                Ok      = true,
                Version = root.GetProperty("version").GetString(),
                Url     = root.GetProperty("url").GetString(),
                NotesKo = root.TryGetProperty("notes_ko", out var nk) ? nk.GetString() : "",
                NotesZh = root.TryGetProperty("notes_zh", out var nz) ? nz.GetString() : "",
            };
        }
        catch (Exception e)
        {
            return new UpdateInfo { Ok = false, Error = e.Message };
        }
    }

    // 比较版本号: 返回 true 表示 remote > local
    public static bool IsNewer(string remote, string local)
    {
        // An unparsable remote never counts as newer, while an unparsable local lets any valid
        // remote win; parts compare numerically, so "1.2.10" is newer than "1.2.9".
        if (!Version.TryParse(remote, out var r)) return false;
        if (!Version.TryParse(local, out var l)) return true;
        return r > l;
    }

    public static async Task CheckAndPromptAsync(System.Windows.Window owner, bool silentIfLatest = false)
    {
        var info = await CheckAsync();
        if (!info.Ok)
        {
            // With silentIfLatest set, failures and the up-to-date case stay quiet, so only an
            // available update shows a dialog.
            if (!silentIfLatest)
                System.Windows.MessageBox.Show(owner, info.Error, Lang.T("CheckUpdate"));
            return;
        }
        // A null Version fails Version.TryParse, so it is treated as already up to date.
        if (!IsNewer(info.Version!, CurrentVersion))
        {
            if (!silentIfLatest)
                System.Windows.MessageBox.Show(owner,
                    Lang.T("LatestVersion") + "\nv" + CurrentVersion,
                    Lang.T("CheckUpdate"));
            return;
        }
        string notes = Lang.IsKo ? info.NotesKo! : info.NotesZh!;
        var msg = Lang.T("UpdateAvailable") + " v" + info.Version + "\n\n" + notes;
        var r = System.Windows.MessageBox.Show(owner, msg, Lang.T("CheckUpdate"),
            System.Windows.MessageBoxButton.YesNo);
        // The link opens only after Yes, and only if it is an absolute http or https URI.
        if (r == System.Windows.MessageBoxResult.Yes && !string.IsNullOrEmpty(info.Url)
            && Uri.TryCreate(info.Url, UriKind.Absolute, out var dl)
            && (dl.Scheme == Uri.UriSchemeHttps || dl.Scheme == Uri.UriSchemeHttp))
        {
            try
            {
                // UseShellExecute hands the URL to the default handler; a launch failure is shown
                // as a plain message box.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(dl.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(owner, e.Message);
            }
        }
    }
}
