/*
 * Installs global exception hooks at startup, then creates and shows the main window. The
 * dispatcher and AppDomain hooks both pass unhandled errors to HandleFatal, after filtering out
 * errors judged to come from shutdown. HandleFatal builds a report, writes it to a fixed file in
 * the temp folder, shows it in an error box and opens it in Notepad. OnExit sets a shared static
 * flag that both hooks check, so anything raised once exit has begun is dropped without a report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace PelviLio
{
    /// <summary>
    /// 自带崩溃日志的 WPF Application。
    ///
    /// 挂两层全局异常钩子, 出错时把异常信息写入临时目录下的日志文件,
    /// 弹出同内容的 MessageBox, 并用记事本打开该日志。
    ///
    /// 路径包含 hard-coded "daltavio-ins-crash.log" 是有意为之 —— 把这个文件名告诉用户
    /// 的时候, 用的是一个稳定的标识。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set by OnExit and read by both handlers, which may run on other threads; volatile keeps
        /// the write visible to them.
        /// </summary>
        private static volatile bool _isExiting;
        private static string CrashLog => Path.Combine(Path.GetTempPath(), "daltavio-ins-crash.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Unobserved task exceptions are marked observed and never reported.
            TaskScheduler.UnobservedTaskException += (_, args) => { args.SetObserved(); };

            base.OnStartup(e);

            try
            {
                var w = new MainWindow();
                MainWindow = w;
                w.Show();
            }
            catch (Exception ex)
            {
                HandleFatal("主窗口创建失败", ex);
                Shutdown(1);   // 没有主窗口, OnMainWindowClose 永远不会触发
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _isExiting = true;
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Shutdown noise is still marked handled, so the dispatcher does not rethrow it.
            if (_isExiting || IsBenignShutdownException(e.Exception))
            {
                e.Handled = true;
                return;
            }

            // Marking the error handled keeps the process running after the error box closes.
            e.Handled = true;
            HandleFatal("运行时未处理异常", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_isExiting || IsBenignShutdownException(e.ExceptionObject as Exception))
            {
                return;
            }

            // ExceptionObject need not be an Exception; any other object is wrapped using its
            // ToString, or a placeholder text when it is null.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "(未知)");
            HandleFatal("非 UI 线程未处理异常", ex);
        }

        /// <summary>
        /// Returns true for a DllNotFoundException whose stack trace shows native module teardown,
        /// or for any error once the dispatcher has begun shutting down; null is never benign.
        /// </summary>
        private static bool IsBenignShutdownException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            var stackTrace = ex.StackTrace ?? string.Empty;
            if (ex is DllNotFoundException &&
                (stackTrace.Contains("ModuleUninitializer", StringComparison.Ordinal) ||
                 stackTrace.Contains("__std_type_info_destroy_list", StringComparison.Ordinal) ||
                 stackTrace.Contains("_app_exit_callback", StringComparison.Ordinal)))
            {
                return true;
            }

            return Application.Current?.Dispatcher.HasShutdownStarted == true;
        }

        private void HandleFatal(string title, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine("====== LANDATIX Dedicated 崩溃 ======");
            sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("标题: " + title);
            sb.AppendLine();
            // Walks from the outer exception inward, one type-and-message block per level,
            // stopping when InnerException is null; a wrapper around an IOException gives two
            // blocks.
            for (var cur = ex; cur != null; cur = cur.InnerException!)
            {
                sb.AppendLine("[" + cur.GetType().FullName + "]");
                sb.AppendLine(cur.Message);
                sb.AppendLine();
            }
            sb.AppendLine("---- 堆栈 ----");
            // ToString adds the full stack traces, inner exceptions included.
            sb.AppendLine(ex.ToString());

            var text = sb.ToString();

            try
            {
                // Writes UTF-8 with a byte order mark; a failed write is ignored and the error box
                // is still shown.
                File.WriteAllText(CrashLog, text, new UTF8Encoding(true));
            }
            catch
            {
                // ignore
            }

            try
            {
                MessageBox.Show(
                    text + "\n\n完整日志已写入:\n" + CrashLog + "\n\n(点 [打开日志目录] 可查看)",
                    "LANDATIX Dedicated 出错: " + title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // ignore
            }

            try
            {
                // Quoting keeps a temp path with spaces as one argument; each of the three steps
                // fails on its own without stopping the others.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + CrashLog + "\"")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignore
            }
        }
    }
}
