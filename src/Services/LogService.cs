using System;
using System.IO;

namespace RemoteControl.Desktop.Services
{
    /// <summary>
    /// 写在设置文件旁边的运行日志，可以从多个线程同时写入
    /// </summary>
    public static class LogService
    {
        private static readonly object _lock = new object();
        private static readonly string _logFilePath = Path.Combine(SettingsService.SettingsDirectory, "RemoteControl.log");

        public static string GetLogFilePath()
        {
            return _logFilePath;
        }

        public static void WriteInfo(string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(SettingsService.SettingsDirectory);
                    File.AppendAllText(_logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [INFO] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 记录日志失败时静默处理
            }
        }
    }
}
