using System;
using System.Security.Principal;

namespace RemoteControl.Desktop.Services
{
    /// <summary>
    /// 防火墙相关的权限检查：只有管理员才能用 netsh 添加入站规则
    /// </summary>
    public static class FirewallService
    {
        public static bool IsRunningAsAdministrator()
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return false;
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
