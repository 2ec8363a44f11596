/*
 * Starts the WPF desktop application from a custom Main. It first hooks a process-wide exception
 * handler. If the process lacks the Administrator role, it offers to restart elevated. Otherwise
 * it builds the App, hooks the UI-thread exception handler and runs it with MainWindow.xaml as the
 * startup window. Each failure path it handles ends in LogError, which appends a formatted block
 * to a log file on the user's desktop, usually followed by a message box. UI-thread exceptions are
 * marked handled so the app keeps running, while those reaching the AppDomain handler are only
 * logged and reported.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace RemoteControl.Desktop
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            try
            {
                // 设置全局异常处理
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                
                // 检查管理员权限
                if (!IsRunAsAdministrator())
                {
                    var result = MessageBox.Show(
                        "灵控LynkCtrl建议以管理员身份运行以获得完整功能。\n\n" +
                        "点击\"是\"以管理员身份重启\n" +
                        "点击\"否\"以普通用户身份继续运行", 
                        "权限提示", 
                        MessageBoxButton.YesNo, 
                        MessageBoxImage.Warning);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        // Whether the elevated start succeeds or fails, Main returns here without
                        // creating an App, so this unelevated instance ends once any message box
                        // is closed.
                        RestartAsAdministrator();
                        return;
                    }
                }

                var app = new App();
                // The dispatcher handler is attached before Run, so exceptions raised while
                // loading the startup window are already caught by it.
                app.DispatcherUnhandledException += App_DispatcherUnhandledException;
                app.InitializeComponent();
                app.Run();
            }
            catch (Exception ex)
            {
                // Reached for exceptions thrown by this setup or escaping Run; the message box is
                // the last thing shown before Main returns.
                LogError("Main方法异常", ex);
                MessageBox.Show($"应用启动失败:\n{ex.Message}\n\n详细信息已记录到日志文件。", 
                               "启动错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsRunAsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void RestartAsAdministrator()
        {
            try
            {
                // MainModule's file name is the running executable. Shell execution is needed for
                // the runas verb to raise the elevation prompt, and declining that prompt surfaces
                // as an exception caught below.
                var processInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName,
                    UseShellExecute = true,
                    Verb = "runas" // 请求管理员权限
                };

                System.Diagnostics.Process.Start(processInfo);
                // 不调用Shutdown()，让应用程序自然退出
            }
            catch (Exception ex)
            {
                MessageBox.Show($"需要管理员权限才能运行此应用程序。\n\n错误: {ex.Message}", 
                               "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void InitializeComponent()
        {
            StartupUri = new System.Uri("MainWindow.xaml", UriKind.Relative);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be something other than an Exception; the cast then gives null
            // and the log fields stay blank.
            var exception = e.ExceptionObject as Exception;
            LogError("未处理的异常", exception);

            if (e.IsTerminating)
            {
                MessageBox.Show($"应用程序遇到严重错误，即将退出:\n{exception?.Message}\n\n详细信息已记录到日志文件。", 
                               "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogError("UI线程异常", e.Exception);
            MessageBox.Show($"应用程序遇到错误:\n{e.Exception.Message}\n\n详细信息已记录到日志文件。\n\n点击确定继续运行。", 
                           "应用错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true; // 防止应用程序崩溃
        }

        private static void LogError(string title, Exception? ex)
        {
            try
            {
                string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RemoteControl_Error.log");

                string errorMsg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}\n" +
                                 $"异常类型: {ex?.GetType().Name}\n" +
                                 $"异常消息: {ex?.Message}\n" +
                                 $"堆栈跟踪:\n{ex?.StackTrace}\n" +
                                 $"内部异常: {ex?.InnerException?.Message}\n" +
                                 $"{new string('-', 80)}\n\n";

                File.AppendAllText(logFile, errorMsg);
            }
            catch
            {
                // 记录日志失败时静默处理
            }
        }
    }
}
