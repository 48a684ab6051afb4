using System.IO;
using System.Text.Json;

namespace PelviLio.Core;

public static partial class Lang
{
    /// <summary>
    /// New settings location. The legacy path below is only read.
    /// </summary>
    internal static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LANDATIX-Dedicated", "settings.json");
    /// <summary>
    /// Korean when no settings file exists or it cannot be read.
    /// </summary>
    private static AppLanguage _current = AppLanguage.Korean;

    public static event Action? Changed;

    public static AppLanguage Current
    {
        get => _current;
        // Saves and raises Changed only on a real change. Handlers run on the setter's thread.
        set
        {
            if (_current == value) return;
            _current = value;
            Save();
            Changed?.Invoke();
        }
    }

    public static bool IsKo => Current == AppLanguage.Korean;

    public static void Load()
    {
        try
        {
            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DALTAVIO-INS", "settings.json");
            // Falls back to the legacy file only when the new one is missing. The next Save writes
            // the new path only.
            var p = File.Exists(SettingsPath) ? SettingsPath : legacy;
            if (!File.Exists(p)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            // Only "zh" switches language. Any other value keeps Korean. Load sets the field
            // directly, so it neither saves nor raises Changed.
            if (doc.RootElement.TryGetProperty("lang", out var el) && el.GetString() == "zh")
                _current = AppLanguage.Chinese;
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writes only the lang key, replacing the whole file.
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(new { lang = IsKo ? "ko" : "zh" }));
        }
        catch { }
    }

    /// <summary>
    /// Goes through Current, so it saves and raises Changed.
    /// </summary>
    public static void Toggle() =>
        Current = IsKo ? AppLanguage.Chinese : AppLanguage.Korean;

    // 按当前语言取文本; 表中没有的键原样返回
    public static string T(string key) =>
        Strings.TryGetValue(key, out var s) ? s[IsKo ? 0 : 1] : key;

    /// <summary>
    /// Index 0 is Korean and index 1 is Chinese. Every entry needs both.
    /// </summary>
    private static readonly Dictionary<string, string[]> Strings = new()
    {
        ["AppTitle"] = new[] { "LANDATIX 전용회선", "LANDATIX 专线" },
        ["BrandSub"] = new[] { "전용회선 · Fixed IP", "专线 · Fixed IP" },
        ["ProductTag"] = new[] { "계정 고정 회선 · 전용 출구", "账号绑定固定线路 · 专线出口" },
        ["FooterHint"] = new[] { "LANDATIX 전용회선 · 고정 출구 IP", "LANDATIX 专线 · 固定出口 IP" },
        ["RunLog"] = new[] { "실행 로그", "运行日志" },
        ["ServiceStatus"] = new[] { "서비스 현황", "服务状态" },
        ["Username"] = new[] { "아이디", "账号" },
        ["Password"] = new[] { "비밀번호", "密码" },
        ["Remember"] = new[] { "비밀번호 저장", "记住密码" },
        ["AutoReconnect"] = new[] { "자동 재연결", "自动重连" },
        ["Connected"] = new[] { "접속완료", "已连接" },
        ["Disconnected"] = new[] { "미접속", "未连接" },
        ["Connecting"] = new[] { "접속 중…", "连接中…" },
        ["Ip"] = new[] { "아이피", "IP" },
        ["DaysLeft"] = new[] { "남은기간", "剩余天数" },
        ["Expire"] = new[] { "종료일시", "到期时间" },
        ["Protocol"] = new[] { "프로토콜", "协议" },
        ["TunnelMode"] = new[] { "모드", "模式" },
        ["ModeRules"] = new[] { "규칙", "规则" },
        ["ModeGlobal"] = new[] { "전역", "全局" },
        ["ModePcFixed"] = new[] { "전역 (PC 고정)", "全局（电脑固定）" },
        ["ConnTime"] = new[] { "접속시간", "连接时长" },
        ["DaysUnit"] = new[] { "일", "天" },
        ["Connect"] = new[] { "접속", "连接" },
        ["Disconnect"] = new[] { "해제", "断开" },
        ["Stop"] = new[] { "중지", "停止" },
        ["CheckUpdate"] = new[] { "업데이트 확인", "检查更新" },
        ["LangSwitch"] = new[] { "中文", "한국어" },
        ["About"] = new[] { "정보", "关于" },
        ["Version"] = new[] { "버전", "版本" },
        ["LatestVersion"] = new[] { "최신 버전입니다", "已是最新版本" },
        ["UpdateAvailable"] = new[] { "새 버전이 있습니다", "发现新版本" },
        ["ImportCert"] = new[] { "인증서 가져오기", "导入证书" },
        ["RouteConflict"] = new[] { "프록시 충돌. 계속할까요?", "检测到代理冲突，是否继续？" },
        ["AuthFail"] = new[] { "계정 확인 실패", "账号验证失败" },
        ["ConnFail"] = new[] { "접속 실패", "连接失败" },
        ["Support"] = new[] { "고객지원 (준비중)", "客服支持（筹备中）" },
        ["Extend"] = new[] { "기간 연장 +", "续费 +" },
        ["List"] = new[] { "목록", "列表" },
        ["Disconnecting"] = new[] { "해제 중…", "断开中…" },
        ["NeedCredentials"] = new[] { "아이디/비밀번호 입력", "请输入账号和密码" },
        ["Account"] = new[] { "계정", "账号" },
        ["Server"] = new[] { "서버", "服务器" },
        ["ServerHint"] = new[] { "계정 지정 서버", "账号指定服务器" },
        ["NeedAllFields"] = new[] { "아이디/비밀번호 입력", "请填写账号和密码" },
        ["ServerMismatch"] = new[] { "지정 회선으로 연결", "已按账号指定线路连接" },
        ["QueryIp"] = new[] { "IP조회", "查 IP" },
        ["Menu"] = new[] { "메뉴", "菜单" },
        ["Ready"] = new[] { "계정 입력 후 접속", "填写账号后点击连接" },
        ["Preparing"] = new[] { "연결 준비", "准备连接" },
        ["Cancelled"] = new[] { "취소됨", "已取消" },
        ["AutoReconnecting"] = new[] { "자동 재연결…", "自动重连中…" },
        ["RetryRasMan"] = new[] { "재시도 중…", "重启后重试…" },
        ["CertOk"] = new[] { "인증서 준비 완료", "证书已就绪" },
        ["CertNeed"] = new[] { "인증서 미설치", "未安装证书" },
        ["CertTrusted"] = new[] { "CA 신뢰됨", "CA 已受信任" },
        ["WgReady"] = new[] { "WireGuard 설치됨", "WireGuard 已安装" },
        ["WgNeedInstall"] = new[] { "WireGuard 설치 필요", "未安装 WireGuard" },
        ["WgInstalling"] = new[] { "WireGuard 설치 중…", "正在安装 WireGuard…" },
        ["CleaningOrphanTunnel"] = new[] { "잔여 터널 정리 중…", "正在清理残留隧道…" },
        ["OrphanTunnelCleaned"] = new[] { "재시작 잔여 터널 정리됨", "已清理重启残留隧道" },
        ["RepairNetwork"] = new[] { "네트워크 복구", "修复网络" },
        ["RepairingNetwork"] = new[] { "네트워크 복구 중…", "正在安全清除断网状态…" },
        ["RepairNetworkConfirm"] = new[]
        {
            "VPN 잔여 설정(터널·DNS·방화벽·라우트)을 안전하게 지우고 일반 인터넷으로 되돌립니다.\n연결 중이면 먼저 해제됩니다. 계속할까요?",
            "将安全清除 VPN 残留（隧道、DNS、防火墙、路由），恢复普通上网。\n若当前已连接会先断开。是否继续？",
        },
        ["RepairNetworkDone"] = new[]
        {
            "네트워크 복구 완료. 브라우저로 인터넷을 확인한 뒤 다시 접속하세요.",
            "网络修复完成。请用浏览器确认能上网后，再重新连接 VPN。",
        },
        ["ExitIp"] = new[] { "출구 IP:", "出口 IP:" },
        ["ConnectedExit"] = new[] { "접속완료 · 출구", "已连接 · 出口" },
        ["DeviceLimit"] = new[] { "기기 수 초과", "连接名额已满" },
        ["ApiFail"] = new[] { "서버 연결 실패", "服务器连接失败" },
        ["WrongLauncher"] = new[] { "전용회선 계정만 가능", "仅限专线账号" },
        ["NoLine"] = new[] { "회선 미할당", "未分配线路" },
        ["ConfigFail"] = new[] { "설정 받기 실패", "配置获取失败" },
        ["NoExitIp"] = new[] { "출구 IP 확인 실패. Clash 종료 후 재시도", "未能获得出口 IP，请关闭 Clash 后重试" },
        ["NoCertNeeded"] = new[] { "인증서 불필요. 바로 접속하세요", "无需导入证书，请直接连接" },
        ["CopyLog"] = new[] { "복사", "复制" },
        ["SaveLog"] = new[] { "저장", "保存" },
        ["OpenLogDir"] = new[] { "폴더", "目录" },
        ["Copied"] = new[] { "[복사됨]", "[已复制]" },
        ["Saved"] = new[] { "[저장됨]", "[已保存]" },
    };
}
