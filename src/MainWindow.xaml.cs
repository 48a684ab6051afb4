using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using PelviLio.Core;

namespace PelviLio;

/// <summary>主窗口: 登录 → WireGuard 经 WSS(wstunnel) 连接账号指定线路 → 断开</summary>
public partial class MainWindow : Window
{
    // 记住的账号: 与 settings.json 同目录, 不写进 settings.json (Lang.Save 会整个重写它)
    private static readonly string AccountPath = Path.Combine(
        Path.GetDirectoryName(Lang.SettingsPath)!, "account.json");

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer _watchdog = new() { Interval = TimeSpan.FromSeconds(5) };
    private CancellationTokenSource? _cts;
    private LoginInfo? _login;
    private string _user = "", _pass = "";
    private bool _connecting, _connected, _reviving;
    private int _confPort;
    private DateTime _since;
    private string _statusKey = "Ready", _statusExtra = "", _wgKey = "", _logMarkKey = "";

    public MainWindow()
    {
        // The language is read before any control text is set.
        Lang.Load();
        InitializeComponent();
        WindowIcon.Apply(this, "Assets/app.ico");
        _clock.Tick += (_, _) => ShowInfo();
        // The heartbeat is fire-and-forget; its result is never awaited or checked.
        _heartbeat.Tick += (_, _) => _ = SessionApi.HeartbeatAsync(_user, _pass);
        _watchdog.Tick += Watchdog_Tick;
        Lang.Changed += ApplyTexts;
        LoadAccount();
        ApplyTexts();
    }

    // ───────────────── 文字 / 状态 / 日志 ─────────────────

    // 窗口所有文字都由这里设置; 切换语言时整体重读
    private void ApplyTexts()
    {
        Title = Lang.T("AppTitle");
        SetTagTexts(this);
        ServerBox.ToolTip = Lang.T("ServerHint");
        // The mark from the last copy or save stays after the label until the other button
        // replaces it.
        RunLogText.Text = Lang.T("RunLog") + (_logMarkKey == "" ? "" : " " + Lang.T(_logMarkKey));
        ServiceText.Text = Lang.T("ServiceStatus") + ": " + Lang.T(_wgKey);
        StatusText.Text = Lang.T(_statusKey) + _statusExtra;
        // The one button means Stop while connecting, Disconnect while connected, and Connect
        // otherwise.
        ConnectButton.Content = Lang.T(_connecting ? "Stop" : _connected ? "Disconnect" : "Connect");
        ShowInfo();
    }

    // XAML 里 Tag 写的是 Lang 键
    private static void SetTagTexts(object node)
    {
        // TextBlock is not a ContentControl, so each has its own branch. Children are visited
        // whether or not the node had a Tag.
        if (node is TextBlock { Tag: string t } tb) tb.Text = Lang.T(t);
        else if (node is ContentControl { Tag: string c } cc) cc.Content = Lang.T(c);
        if (node is DependencyObject d)
            foreach (var child in LogicalTreeHelper.GetChildren(d)) SetTagTexts(child);
    }

    private void ShowInfo()
    {
        // _login is kept after a disconnect, but every field is blanked unless connected.
        var l = _connected ? _login : null;
        IpValue.Text = l?.Ip ?? "";
        DaysValue.Text = l == null ? "" : l.DaysLeft + Lang.T("DaysUnit");
        ExpireValue.Text = l?.Expire ?? "";
        ProtocolValue.Text = l == null ? "" : "WireGuard + WSS";
        ModeValue.Text = l == null ? "" : Lang.T(l.Mode switch
        {
            "rules" => "ModeRules",
            "global" => "ModeGlobal",
            "pc_fixed" => "ModePcFixed",
            _ => l.Mode ?? "",
        });
        var up = DateTime.Now - _since;
        // TotalHours runs past 24, so 1 day 2 h 3 min 4 s shows as "26:03:04".
        TimeValue.Text = l == null ? "" : $"{(int)up.TotalHours:00}:{up:mm\\:ss}";
    }

    private void SetStatus(string key, string extra = "")
    {
        _statusKey = key;
        _statusExtra = extra;
        // ApplyTexts touches controls, so SetStatus must be called on the UI thread.
        Log(Lang.T(key) + extra);
        ApplyTexts();
    }

    // 运行日志: 任意线程可调用, 节点域名替换为 IP
    private void Log(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The timestamp is taken when Log is called, not when the line is appended.
        var line = $"[{DateTime.Now:HH:mm:ss}] {HostDisplay.SanitizeLog(text)}{Environment.NewLine}";
        // Log is queued to the dispatcher because Task.Run bodies call it from pool threads.
        Dispatcher.InvokeAsync(() =>
        {
            LogBox.AppendText(line);
            LogBox.ScrollToEnd();
        });
    }

    // ───────────────── 连接 / 断开 ─────────────────

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation is only seen at the ThrowIfCancellationRequested checks, so a running step
        // finishes first.
        if (_connecting) { _cts?.Cancel(); return; }
        if (_connected) { await DisconnectAsync(); return; }

        var u = UserBox.Text.Trim();
        var p = PassBox.Password;
        if (u.Length == 0 || p.Length == 0) { SetStatus("NeedCredentials"); return; }
        (_user, _pass) = (u, p);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _connecting = true;
        try
        {
            SetStatus("Preparing");
            Log(await Task.Run(() => SystemProxy.DisableLocalClashProxy()));

            var login = await AccountApi.LoginAsync(u, p);
            ct.ThrowIfCancellationRequested();
            // Nothing has been started yet, so a failed login returns without teardown. Error
            // holds a Lang key.
            if (!login.Ok) { SetStatus(login.Error!); return; }
            login.Ip = HostDisplay.ToIp(login.Ip ?? "");   // 只解析一次, 计时器每秒刷新信息栏
            _login = login;
            ServerBox.Text = HostDisplay.ToIp(login.Server!);

            if (!WgInstallHelper.IsInstalled())
            {
                _wgKey = "WgInstalling";
                SetStatus("WgInstalling");
                var (wgOk, wgMsg) = await WgInstallHelper.EnsureInstalledAsync();
                Log(wgMsg);
                ct.ThrowIfCancellationRequested();
                _wgKey = wgOk ? "WgReady" : "WgNeedInstall";
                if (!wgOk) { SetStatus("ConnFail"); return; }
            }

            SetStatus("Connecting");
            // Start returns the local port it chose; the WireGuard conf must point at that port.
            var (wsOk, wsMsg, port) = await Task.Run(() =>
                WssTunnel.Start(login.Server!, login.WssPort, login.WssPath ?? ""));
            ct.ThrowIfCancellationRequested();
            if (!wsOk) { SetStatus("ConnFail", " " + wsMsg); return; }
            Log(wsMsg);

            var (tunOk, tunMsg) = await Task.Run(() =>
                WgInstallHelper.InstallTunnel(WgInstallHelper.WriteConf(login.WgConf!, port)));
            ct.ThrowIfCancellationRequested();
            // wstunnel is already running, so it is stopped when installing the tunnel fails.
            if (!tunOk) { WssTunnel.Stop(); SetStatus("ConnFail", " " + tunMsg); return; }
            Log(tunMsg);
            // The watchdog compares this against WssTunnel.LocalPort to decide whether the tunnel
            // needs reinstalling.
            _confPort = port;

            // The DNS comes from the [Interface] section and is "" when that section has none.
            await Task.Run(() => DnsRedirectGuard.Apply(WgInstallHelper.InterfaceDns(login.WgConf!)));
            ct.ThrowIfCancellationRequested();

            // _connecting is cleared before SetStatus so the button reads Disconnect.
            _connecting = false;
            _connected = true;
            _since = DateTime.Now;
            _clock.Start();
            _heartbeat.Start();
            _watchdog.Start();
            SaveAccount();
            SetStatus("Connected");
            // The exit IP only replaces the Connected status if still connected when the answer
            // arrives.
            await QueryExitIpAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation can land after any step, so every step is undone whichever one was
            // reached.
            await TeardownAsync();
            SetStatus("Cancelled");
        }
        finally
        {
            _connecting = false;
            ApplyTexts();
        }
    }

    private async Task DisconnectAsync()
    {
        // _connected is cleared first, so a watchdog tick or exit-IP reply arriving later no
        // longer acts or overwrites the status.
        _connected = false;
        _clock.Stop();
        _heartbeat.Stop();
        _watchdog.Stop();
        // This blocks a second click from starting another disconnect or connect during teardown.
        ConnectButton.IsEnabled = false;
        SetStatus("Disconnecting");
        while (_reviving) await Task.Delay(100);   // 等看门狗的重装做完, 否则它会在拆除之后再装回隧道
        await TeardownAsync();
        ConnectButton.IsEnabled = true;
        SetStatus("Disconnected");
    }

    // 断开 / 取消共用: 卸隧道服务 → 停 wstunnel → 还原 DNS → 通知下线
    private async Task TeardownAsync()
    {
        await Task.Run(() =>
        {
            Log(WgInstallHelper.UninstallTunnel().msg);
            WssTunnel.Stop();
            DnsRedirectGuard.Restore();
        });
        await SessionApi.LogoutAsync(_user, _pass);
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_connected) return;
        // Closing is cancelled once to disconnect; on the second Close _connected is false, so the
        // window closes.
        e.Cancel = true;
        await DisconnectAsync();
        Close();
    }

    // 看门狗: wstunnel 掉线 → 自动重连(端口变了就改写 Endpoint 重装隧道), 或断开
    private async void Watchdog_Tick(object? sender, EventArgs e)
    {
        // Ticks come every 5 s and this handler is async void, so a tick can arrive while a revive
        // is still running.
        if (_reviving || !_connected) return;
        // 进程活着且隧道已指向它的端口 → 正常; 活着但端口未对上 = 上次重装失败, 本轮重试
        var alive = WssTunnel.IsProcessAlive();
        if (alive && WssTunnel.LocalPort == _confPort) return;
        if (!alive)
        {
            Log(WssTunnel.DescribeDeath());
            // With auto-reconnect off, a dead wstunnel ends the session. A live process on the
            // wrong port is still retried.
            if (AutoReconnectBox.IsChecked != true)
            {
                await DisconnectAsync();
                SetStatus("ConnFail");
                return;
            }
        }
        _reviving = true;
        SetStatus("AutoReconnecting");
        // The conf is read on the UI thread before moving to the pool thread.
        var conf = _login!.WgConf!;
        var (ok, msg) = await Task.Run(() =>
        {
            var (aliveOk, aliveMsg, port) = WssTunnel.EnsureAlive();
            // The same port means the installed conf already points at the process. _confPort only
            // changes after a successful reinstall, so a failure is retried next tick.
            if (!aliveOk || port == _confPort) return (aliveOk, aliveMsg);
            Log(WgInstallHelper.UninstallTunnel().msg);
            var r = WgInstallHelper.InstallTunnel(WgInstallHelper.WriteConf(conf, port));
            if (r.ok) _confPort = port;
            return r;
        });
        Log(msg);
        // DisconnectAsync polls this flag, so it must be cleared even when reviving failed.
        _reviving = false;
        // A disconnect during the revive must not be overwritten with Connected.
        if (ok && _connected) SetStatus("Connected");
    }

    private async Task QueryExitIpAsync()
    {
        var ip = await AccountApi.ExitIpAsync();
        if (ip == null) { Log(Lang.T("NoExitIp")); return; }
        Log(Lang.T("ExitIp") + " " + ip);
        if (_connected) SetStatus("ConnectedExit", " " + ip);
    }

    private async void QueryIp_Click(object sender, RoutedEventArgs e) => await QueryExitIpAsync();

    // ───────────────── 启动 / 菜单 / 修复 ─────────────────

    // 启动: 服务状态, 清残留代理 / 崩溃遗留隧道 / DNS 劫持, 再静默检查更新
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _wgKey = WgInstallHelper.IsInstalled() ? "WgReady" : "WgNeedInstall";
        ApplyTexts();
        await Task.Run(() =>
        {
            Log(SystemProxy.DisableLocalClashProxy());
            // An interface with this name at startup means a tunnel from an earlier run was left
            // behind.
            if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "DALTAVIO"))
            {
                Log(Lang.T("CleaningOrphanTunnel"));
                Log(WgInstallHelper.UninstallTunnel().msg);
                Log(Lang.T("OrphanTunnelCleaned"));
            }
            if (DnsRedirectGuard.HasLeftover()) DnsRedirectGuard.ForceRestore();
        });
        // The update check waits until the cleanup is done.
        await UpdateService.CheckAndPromptAsync(this, silentIfLatest: true);
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        Popup? popup = null;
        // The closure reads popup at click time, after it has been assigned. The popup closes
        // before the action runs.
        Action ThenClose(Action a) => () => { popup!.IsOpen = false; a(); };
        popup = MenuPopupHelper.Create(MenuButton,
            ("CheckUpdate", ThenClose(() => _ = UpdateService.CheckAndPromptAsync(this))),
            ("LangSwitch", ThenClose(Lang.Toggle)),
            ("RepairNetwork", ThenClose(RepairNetwork)),
            ("ImportCert", ThenClose(() => MessageBox.Show(this, Lang.T("NoCertNeeded"), Lang.T("ImportCert")))),
            ("About", ThenClose(() => MessageBox.Show(this,
                Lang.T("AppTitle") + "\n" + Lang.T("Version") + " " + UpdateService.CurrentVersion, Lang.T("About")))));
        popup.IsOpen = true;
    }

    private async void RepairNetwork()
    {
        if (MessageBox.Show(this, Lang.T("RepairNetworkConfirm"), Lang.T("RepairNetwork"),
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Disconnecting first stops the timers and waits out any revive before the tunnel is
        // removed.
        if (_connected) await DisconnectAsync();
        SetStatus("RepairingNetwork");
        Log(await Task.Run(() =>
        {
            Log(WgInstallHelper.UninstallTunnel().msg);
            WssTunnel.Stop();
            DnsRedirectGuard.ForceRestore();
            return SystemProxy.DisableLocalClashProxy();
        }));
        MessageBox.Show(this, Lang.T("RepairNetworkDone"), Lang.T("RepairNetwork"));
        SetStatus("Ready");
    }

    private void Extend_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(Config.ApiBase) { UseShellExecute = true });

    // ───────────────── 运行日志按钮 ─────────────────

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LogBox.Text);
        _logMarkKey = "Copied";
        ApplyTexts();
    }

    private void SaveLog_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "*.txt|*.txt", FileName = $"run-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt" };
        if (dlg.ShowDialog(this) != true) return;
        File.WriteAllText(dlg.FileName, LogBox.Text);
        _logMarkKey = "Saved";
        ApplyTexts();
    }

    private void OpenLogDir_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created so explorer always opens an existing path.
        var dir = Path.Combine(Path.GetDirectoryName(WgInstallHelper.ConfPath)!, "logs");
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
    }

    // ───────────────── 记住账号 ─────────────────

    private void LoadAccount()
    {
        try
        {
            // A missing file, bad JSON or a missing property ends loading silently. Fields set
            // before the failure stay set.
            if (!File.Exists(AccountPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(AccountPath));
            var r = doc.RootElement;
            UserBox.Text = r.GetProperty("u").GetString();
            PassBox.Password = r.GetProperty("p").GetString();
            RememberBox.IsChecked = r.GetProperty("remember").GetBoolean();
            AutoReconnectBox.IsChecked = r.GetProperty("auto_reconnect").GetBoolean();
        }
        catch { }
    }

    private void SaveAccount()
    {
        try
        {
            // Unchecking remember removes the stored account on the next successful connect.
            if (RememberBox.IsChecked != true) { File.Delete(AccountPath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(AccountPath)!);
            // The property names must match those read in LoadAccount.
            File.WriteAllText(AccountPath, JsonSerializer.Serialize(new
            {
                u = _user,
                p = _pass,
                remember = true,
                auto_reconnect = AutoReconnectBox.IsChecked == true,
            }));
        }
        catch { }
    }
}
