using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Serialization;

namespace RemoteControl.Desktop.Models
{
    /// <summary>
    /// 程序设置：设置页双向绑定到它，服务器直接读取它
    /// </summary>
    public class AppSettings : ObservableModel
    {
        /// <summary>
        /// 默认的文件上传目录：用户目录下的 Downloads\RemoteControl
        /// </summary>
        public static readonly string DefaultUploadPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RemoteControl");

        private int _port = 8080;
        private bool _autoStart;
        private bool _requireVerificationCode = true;
        private bool _startWithWindows;
        private bool _minimizeToTray;
        private bool _preserveClipboardTextAfterSend;
        private bool _openFolderAfterUpload;
        private string _fileUploadPath = DefaultUploadPath;

        public int Port { get => _port; set => SetField(ref _port, value); }
        public bool AutoStart { get => _autoStart; set => SetField(ref _autoStart, value); }
        public bool RequireVerificationCode { get => _requireVerificationCode; set => SetField(ref _requireVerificationCode, value); }
        public bool StartWithWindows { get => _startWithWindows; set => SetField(ref _startWithWindows, value); }
        public bool MinimizeToTray { get => _minimizeToTray; set => SetField(ref _minimizeToTray, value); }
        public bool PreserveClipboardTextAfterSend { get => _preserveClipboardTextAfterSend; set => SetField(ref _preserveClipboardTextAfterSend, value); }
        public bool OpenFolderAfterUpload { get => _openFolderAfterUpload; set => SetField(ref _openFolderAfterUpload, value); }
        public string FileUploadPath { get => _fileUploadPath; set => SetField(ref _fileUploadPath, value); }

        /// <summary>
        /// 主窗口每次启动时生成，不保存
        /// </summary>
        [JsonIgnore]
        public string CurrentVerificationCode { get; set; } = "";

        public ObservableCollection<CustomShortcut> CustomShortcuts { get; set; } = new ObservableCollection<CustomShortcut>();

        /// <summary>
        /// 上传文件保存的目录；FileUploadPath 为空时用默认目录
        /// </summary>
        public string GetUploadDirectory()
        {
            return string.IsNullOrWhiteSpace(FileUploadPath) ? DefaultUploadPath : FileUploadPath;
        }

        /// <summary>
        /// 列表为空时添加默认的系统快捷键；已保存的列表保持不变
        /// </summary>
        public void InitializeDefaultShortcuts()
        {
            if (CustomShortcuts.Count == 0)
            {
                AddDefaultShortcuts();
            }
        }

        /// <summary>
        /// 清空同一个集合并重新添加默认快捷键（表格和主窗口都持有这个集合）
        /// </summary>
        public void ResetShortcutsToDefault()
        {
            CustomShortcuts.Clear();
            AddDefaultShortcuts();
        }

        private void AddDefaultShortcuts()
        {
            var defaults = new[]
            {
                ("复制", "ctrl+c", "复制选中内容"),
                ("粘贴", "ctrl+v", "粘贴剪贴板内容"),
                ("剪切", "ctrl+x", "剪切选中内容"),
                ("撤销", "ctrl+z", "撤销上一步操作"),
                ("全选", "ctrl+a", "选中全部内容"),
                ("保存", "ctrl+s", "保存当前文件"),
                ("切换窗口", "alt+tab", "切换到上一个窗口"),
                ("关闭窗口", "alt+f4", "关闭当前窗口"),
                ("显示桌面", "win+d", "最小化所有窗口"),
            };
            foreach (var (name, keys, description) in defaults)
            {
                CustomShortcuts.Add(new CustomShortcut
                {
                    Name = name,
                    Keys = keys,
                    Description = description,
                    IsSystemShortcut = true,
                    IsEnabled = true
                });
            }
        }
    }
}
