/*
 * Modal dialog that creates or edits a CustomShortcut, either typed into the keys box or recorded
 * from the keyboard. Recording is a toggle: StartRecording clears the shared key set and suspends
 * default-button and focus navigation. While _isRecording is set, the key handlers add each
 * distinct key, and StopRecording then restores the window and writes the final string built by
 * GenerateShortcutString. ValidateInput and OkButton_Click both pass the text through
 * NormalizeShortcut and IsValidShortcutFormat, which accept a lone special key or modifiers
 * followed by one final key. Only a successful OK copies the fields into Shortcut and sets
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using RemoteControl.Desktop.Models;
using System.Windows.Media;

namespace RemoteControl.Desktop
{
    public partial class ShortcutEditDialog : Window
    {
        /// <summary>
        /// Fixed by the constructor that was chosen; OkButton_Click reads it to decide whether
        /// CreatedAt and IsEnabled are reset.
        /// </summary>
        private readonly bool _isEditMode;
        /// <summary>
        /// Gates all three key handlers; outside recording they return at once and keys reach the
        /// focused control normally.
        /// </summary>
        private bool _isRecording = false;
        /// <summary>
        /// Holds every distinct key pressed since the last StartRecording; the set ignores
        /// auto-repeat duplicates, and nothing is removed on key release.
        /// </summary>
        private readonly HashSet<Key> _pressedKeys = new HashSet<Key>();

        /// <summary>
        /// Holds the result the caller reads after the dialog returns true; in edit mode it is a
        /// separate copy, so cancelling leaves the passed-in shortcut unchanged.
        /// </summary>
        public CustomShortcut Shortcut { get; private set; }

        public ShortcutEditDialog()
        {
            InitializeComponent();
            _isEditMode = false;
            // New shortcuts start from the type's defaults; CreatedAt and IsEnabled are set only
            // when OK is pressed.
            Shortcut = new CustomShortcut();
            Title = "添加快捷键";
            
            // 初始化键盘事件处理
            InitializeKeyboardEvents();
            
            // 聚焦到名称输入框
            Loaded += (s, e) => NameTextBox.Focus();
        }

        public ShortcutEditDialog(CustomShortcut shortcut)
        {
            // InitializeComponent comes first because the constructor then writes to NameTextBox,
            // KeysTextBox and DescriptionTextBox, which exist only after it runs.
            InitializeComponent();
            _isEditMode = true;
            // Copying field by field means edits go into this instance. CreatedAt,
            // IsSystemShortcut and IsEnabled pass through unchanged, because OK rewrites only
            // name, keys and description.
            Shortcut = new CustomShortcut
            {
                Name = shortcut.Name,
                Keys = shortcut.Keys,
                Description = shortcut.Description,
                CreatedAt = shortcut.CreatedAt,
                IsSystemShortcut = shortcut.IsSystemShortcut,
                IsEnabled = shortcut.IsEnabled
            };
            
            Title = "编辑快捷键";
            
            // 初始化键盘事件处理
            InitializeKeyboardEvents();
            
            // 填充现有数据
            NameTextBox.Text = shortcut.Name;
            KeysTextBox.Text = shortcut.Keys;
            DescriptionTextBox.Text = shortcut.Description;
            
            // 聚焦到名称输入框
            Loaded += (s, e) => NameTextBox.Focus();
        }

        private void InitializeKeyboardEvents()
        {
            // 设置键盘事件处理
            KeyDown += ShortcutEditDialog_KeyDown;
            KeyUp += ShortcutEditDialog_KeyUp;
            // Both the tunnelling PreviewKeyDown and the bubbling KeyDown are attached; the
            // preview handler sees keys first, before a child control such as a text box can
            // consume them.
            PreviewKeyDown += ShortcutEditDialog_PreviewKeyDown;
            
            // 确保窗口能接收键盘事件
            Focusable = true;
        }

        /// <summary>
        /// Runs validation on each change, so the OK button tracks both typed text and the strings
        /// written during recording.
        /// </summary>
        private void KeysTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateInput();
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording)
            {
                StopRecording();
            }
            else
            {
                StartRecording();
            }
        }
        
        private void StartRecording()
        {
            _isRecording = true;
            // Starting from an empty set means each recording captures a fresh combination instead
            // of adding to the previous one.
            _pressedKeys.Clear();
            
            // 更新录制按钮外观和文本
            var stopContent = new System.Windows.Controls.TextBlock { Text = "⏹️ 停止" };
            RecordButton.Content = stopContent;
            RecordButton.Background = System.Windows.Media.Brushes.Red;
            
            // 更新状态提示
            RecordingStatusTextBlock.Text = "正在录制... 请按下快捷键组合，然后点击停止";
            RecordingStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
            
            // 清空快捷键输入框
            KeysTextBox.Text = "";
            
            // 禁用确定按钮直到完成录制
            // OkButton loses IsDefault while recording so Enter is recorded as a key instead of
            // confirming the dialog.
            OkButton.IsDefault = false;
            
            // 关闭窗口内的键盘导航，确保能捕获所有按键
            // Tab and arrow navigation are switched off so those keys reach the handlers instead
            // of moving focus.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.None);
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);
            
            // 焦点到窗口本身以接收键盘事件
            Focus();
        }
        
        private void StopRecording()
        {
            _isRecording = false;
            
            // 更新录制按钮外观和文本
            var recordContent = new System.Windows.Controls.TextBlock { Text = "🎙️ 录制" };
            RecordButton.Content = recordContent;
            RecordButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96));
            
            // 更新状态提示
            RecordingStatusTextBlock.Text = "录制完成！如需重新录制，请再次点击录制按钮";
            RecordingStatusTextBlock.Foreground = System.Windows.Media.Brushes.LightGreen;
            
            // 恢复确定按钮为默认
            OkButton.IsDefault = true;
            
            // 恢复正常的键盘导航
            // Navigation is restored to Local and Cycle, so these modes replace whatever the
            // window had before the first recording.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);
            
            // 生成最终的快捷键字符串
            var finalShortcut = GenerateShortcutString();
            KeysTextBox.Text = finalShortcut;
            
            // 验证输入
            ValidateInput();
        }

        private void ShortcutEditDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isRecording) return;
            
            // 阻止所有按键传递到其他控件
            e.Handled = true;
            
            // Alt and keys pressed while Alt is held arrive as Key.System, with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            
            // Only a newly seen key refreshes the text and validation, so a held key repeating
            // does not redo the work.
            if (!_pressedKeys.Contains(key))
            {
                _pressedKeys.Add(key);
                Console.WriteLine($"录制到按键: {key}");
                
                // 生成快捷键字符串并显示
                var shortcutString = GenerateShortcutString();
                KeysTextBox.Text = shortcutString;
                
                // 验证并显示状态
                ValidateInput();
            }
        }

        private void ShortcutEditDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_isRecording) return;

            // 阻止所有按键传递到其他控件
            e.Handled = true;
            // Unlike the preview handler, this rebuilds the text on every key-down, repeats
            // included, but does not run validation itself.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (!_pressedKeys.Contains(key))
            {
                _pressedKeys.Add(key);
                Console.WriteLine($"录制到按键: {key}");
            }

            // 生成快捷键字符串并显示
            var shortcutString = GenerateShortcutString();
            KeysTextBox.Text = shortcutString;
        }

        private void ShortcutEditDialog_KeyUp(object sender, KeyEventArgs e)
        {
            if (!_isRecording) return;
            
            // 阻止所有按键传递到其他控件
            e.Handled = true;

            // 不在KeyUp中移除按键，保持所有按下的按键组合状态
            // 只有点击停止按钮时才完成录制
        }

        /// <summary>
        /// Output puts the modifiers ctrl, alt, shift and win first, in the order the set yields
        /// them, then other keys, joined by plus; left and right variants collapse to one name. For
        /// example Ctrl, Shift and C pressed gives "ctrl+shift+c".
        /// </summary>
        private string GenerateShortcutString()
        {
            // An empty set gives an empty string, which validation then rejects.
            if (_pressedKeys.Count == 0) return "";

            var modifiers = new List<string>();
            var normalKeys = new List<string>();

            foreach (var key in _pressedKeys)
            {
                switch (key)
                {
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                        if (!modifiers.Contains("ctrl"))
                            modifiers.Add("ctrl");
                        break;
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        if (!modifiers.Contains("alt"))
                            modifiers.Add("alt");
                        break;
                    case Key.LeftShift:
                    case Key.RightShift:
                        if (!modifiers.Contains("shift"))
                            modifiers.Add("shift");
                        break;
                    case Key.LWin:
                    case Key.RWin:
                        if (!modifiers.Contains("win"))
                            modifiers.Add("win");
                        break;
                    // Non-modifiers are named by ConvertKeyToString and deduplicated by that name,
                    // so keys mapping to the same name appear once.
                    default:
                        string keyStr = ConvertKeyToString(key);
                        if (!string.IsNullOrEmpty(keyStr) && !normalKeys.Contains(keyStr))
                        {
                            normalKeys.Add(keyStr);
                        }
                        break;
                }
            }

            // Example: Shift and F5 held give modifiers [shift] and normal keys [f5], joined as
            // shift+f5; A and B alone give a+b, which IsValidShortcutFormat rejects because a is
            // not a modifier.
            var result = new List<string>();
            result.AddRange(modifiers);
            result.AddRange(normalKeys);
            
            return string.Join("+", result);
        }

        private string ConvertKeyToString(Key key)
        {
            // 修饰键已在GenerateShortcutString中处理，这里不再重复处理
            switch (key)
            {
                // 特殊按键
                case Key.Space:
                    return "space";
                case Key.Return:
                    return "enter";
                case Key.Tab:
                    return "tab";
                case Key.Escape:
                    return "escape";
                case Key.Back:
                    return "backspace";
                case Key.Delete:
                    return "delete";
                case Key.Insert:
                    return "insert";
                case Key.Home:
                    return "home";
                case Key.End:
                    return "end";
                case Key.PageUp:
                    return "pageup";
                case Key.PageDown:
                    return "pagedown";
                
                // 方向键
                case Key.Up:
                    return "up";
                case Key.Down:
                    return "down";
                case Key.Left:
                    return "left";
                case Key.Right:
                    return "right";
                
                // 功能键
                case Key.F1:
                    return "f1";
                case Key.F2:
                    return "f2";
                case Key.F3:
                    return "f3";
                case Key.F4:
                    return "f4";
                case Key.F5:
                    return "f5";
                case Key.F6:
                    return "f6";
                case Key.F7:
                    return "f7";
                case Key.F8:
                    return "f8";
                case Key.F9:
                    return "f9";
                case Key.F10:
                    return "f10";
                case Key.F11:
                    return "f11";
                case Key.F12:
                    return "f12";
                
                // Examples: Key.Q gives q, Key.D7 gives 7, Key.NumPad4 gives num4; any other key
                // falls back to its lower-case enum name, such as oemcomma.
                default:
                    // 字母键
                    if (key >= Key.A && key <= Key.Z)
                        return key.ToString().ToLower();
                    
                    // 数字键
                    if (key >= Key.D0 && key <= Key.D9)
                        return key.ToString().Substring(1); // 去掉D前缀
                    
                    // 数字键盘
                    if (key >= Key.NumPad0 && key <= Key.NumPad9)
                        return "num" + key.ToString().Substring(6); // 去掉NumPad前缀
                    
                    return key.ToString().ToLower();
            }
        }

        private static string NormalizeShortcut(string keys)
        {
            // Null, empty or whitespace input is returned as is, and callers then treat it as
            // missing.
            if (string.IsNullOrWhiteSpace(keys)) return keys;
            
            // 统一转换return为enter以保持一致性
            return keys.Trim().ToLower().Replace("return", "enter");
        }

        private void ValidateInput()
        {
            // On failure OK is disabled and the message is shown; on success the message is
            // hidden, so the button state always follows the current text.
            var keys = NormalizeShortcut(KeysTextBox.Text.Trim().ToLower());
            
            if (string.IsNullOrEmpty(keys))
            {
                ShowValidationError("请输入快捷键组合");
                OkButton.IsEnabled = false;
                return;
            }

            if (!IsValidShortcutFormat(keys))
            {
                ShowValidationError("快捷键格式不正确。请使用如 'ctrl+c' 或 'alt+tab' 的格式");
                OkButton.IsEnabled = false;
                return;
            }

            HideValidationError();
            OkButton.IsEnabled = true;
        }

        private bool IsValidShortcutFormat(string keys)
        {
            if (string.IsNullOrWhiteSpace(keys)) return false;

            // 检查单独按键（如F1-F12, Escape等）
            var singleKeys = new[] { "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
                                   "escape", "tab", "enter", "return", "space", "backspace", "delete", "insert",
                                   "home", "end", "pageup", "pagedown", "printscreen", "scrolllock", "pause" };
            
            // An exact match on a single special key is enough on its own, e.g. f5 or escape; a
            // lone letter such as c has no plus and fails.
            if (singleKeys.Contains(keys)) return true;

            // 检查组合键格式
            if (!keys.Contains('+')) return false;

            var parts = keys.Split('+');
            if (parts.Length < 2) return false;

            // 修饰键列表
            var modifiers = new[] { "ctrl", "control", "alt", "shift", "win", "windows" };
            
            // 检查前面的部分是否都是修饰键
            var leftParts = parts.Take(parts.Length - 1);
            // Every part but the last must be a modifier after trimming, so "ctrl + alt+x" passes
            // while ctrl+a+b fails at a.
            if (!leftParts.All(part => modifiers.Contains(part.Trim()))) return false;

            // 检查最后一部分是否是有效按键
            var lastPart = parts.Last().Trim();
            // A trailing plus, as in ctrl+, leaves an empty last part and is rejected.
            if (string.IsNullOrEmpty(lastPart)) return false;

            // 允许字母、数字
            if (System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"^[a-z0-9]$")) return true;
            
            // 允许功能键和特殊键
            if (singleKeys.Contains(lastPart)) return true;

            // Anything else in last place, such as a multi-letter name like oemcomma, makes the
            // combination invalid.
            return false;
        }

        private void ShowValidationError(string message)
        {
            ValidationTextBlock.Text = message;
            ValidationTextBlock.Visibility = Visibility.Visible;
        }

        private void HideValidationError()
        {
            ValidationTextBlock.Visibility = Visibility.Collapsed;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取输入值
                var name = NameTextBox.Text.Trim();
                // Keys are normalized and checked again before saving; name and description are
                // only trimmed and may be left empty.
                var keys = NormalizeShortcut(KeysTextBox.Text.Trim().ToLower());
                var description = DescriptionTextBox.Text.Trim();

                // 基本验证
                if (string.IsNullOrEmpty(keys))
                {
                    MessageBox.Show("请输入快捷键组合", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    KeysTextBox.Focus();
                    return;
                }

                if (!IsValidShortcutFormat(keys))
                {
                    MessageBox.Show("快捷键格式不正确", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    KeysTextBox.Focus();
                    return;
                }

                // 更新快捷键数据
                Shortcut.Name = name;
                Shortcut.Keys = keys;
                Shortcut.Description = description;

                // Only new shortcuts get a creation time and are enabled; edits keep the values
                // copied in the constructor.
                if (!_isEditMode)
                {
                    Shortcut.CreatedAt = DateTime.Now;
                    Shortcut.IsEnabled = true;
                }

                // Setting DialogResult to true is what makes ShowDialog return true, telling the
                // caller to read Shortcut.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存快捷键时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves Shortcut untouched, and ShowDialog returns false.
            DialogResult = false;
            Close();
        }
    }
}
