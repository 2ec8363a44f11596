using System;

namespace RemoteControl.Desktop.Models
{
    /// <summary>
    /// 一个自定义快捷键：Keys 是 ShortcutEditDialog 写下的按键字符串，如 "ctrl+shift+c"
    /// </summary>
    public class CustomShortcut : ObservableModel
    {
        private string _name = "";
        private string _keys = "";
        private string _description = "";
        private bool _isEnabled;

        public string Name { get => _name; set => SetField(ref _name, value); }
        public string Keys { get => _keys; set => SetField(ref _keys, value); }
        public string Description { get => _description; set => SetField(ref _description, value); }
        public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public bool IsSystemShortcut { get; set; }

        public string DisplayText => $"{Name} ({Keys})";
    }
}
