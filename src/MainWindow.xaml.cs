using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using RemoteControl.Desktop.Services;
using RemoteControl.Desktop.Models;
using QRCoder;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;

namespace RemoteControl.Desktop
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private SimpleServer _server;
        private SettingsService _settingsService;
        private string _currentServerUrl = "";
        private int _connectedClients = 0;
        private NotifyIcon? _notifyIcon;
        private bool _isClosing = false;
        
        // 文件管理
        private ObservableCollection<RemoteControl.Desktop.Models.FileInfo> _filesList = new ObservableCollection<RemoteControl.Desktop.Models.FileInfo>();
        // 上传目录：FileUploadPath，为空时为Downloads下的RemoteControl目录；设置页修改后立即生效
        private string _filesDirectory => _settingsService.Settings.GetUploadDirectory();
        
        // 验证码
        private System.Timers.Timer? _verificationCodeTimer;

        public MainWindow()
        {
            InitializeComponent();
            
            // 初始化日志系统
            LogService.WriteInfo("=== 应用程序启动 ===");
            LogService.WriteInfo($"日志文件路径: {LogService.GetLogFilePath()}");
            LogService.WriteInfo("开始初始化主窗口");
            
            _settingsService = new SettingsService();
            _server = new SimpleServer(_settingsService.Settings);
            _server.OnLog += OnServerLog;
            _server.OnClientConnected += OnClientConnected;
            _server.OnClientDisconnected += OnClientDisconnected;
            
            // 设置输入模拟器的剪切板文本保留选项
            InputSimulator.PreserveClipboardTextAfterSend = _settingsService.Settings.PreserveClipboardTextAfterSend;
            
            // 监听设置变化事件
            _settingsService.SettingsChanged += OnSettingsChanged;
            
            InitializeNotifyIcon();
            InitializeFileManagement();
            
            // 初始化设置页面
            SettingsContent.DataContext = _settingsService.Settings;
            // Must run after _settingsService exists and before UpdateUI.
            // InitializeVerificationCode also calls UpdateQRCode and needs _server, so the server
            // has to be created first.
            InitializeShortcutManagement();
            InitializeVerificationCode();
            
            UpdateUI();
            
            // 如果设置了自动启动
            if (_settingsService.Settings.AutoStart)
            {
                try
                {
                    // A failure at auto-start is only logged, and the window still opens in the
                    // stopped state.
                    _server.Start();
                    UpdateUI();
                }
                catch (Exception ex)
                {
                    OnServerLog($"自动启动服务器失败: {ex.Message}");
                }
            }
        }

        private async void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_server.IsRunning)
                {
                    _server.Stop();
                }
                else
                {
                    _server.Start();
                    // 非阻塞方式处理防火墙检查
                    await Task.Delay(500); // 给服务器一些启动时间
                    await CheckFirewallOnFirstStart();
                }
                UpdateUI();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 首次启动时检查防火墙配置状态
        /// </summary>
        private Task CheckFirewallOnFirstStart()
        {
            try
            {
                // 检查防火墙状态并给出提示
                var isAdmin = FirewallService.IsRunningAsAdministrator();
                if (!isAdmin)
                {
                    // 不阻塞UI，只记录日志
                    OnServerLog("提示：如果手机无法连接，可能需要配置防火墙规则");
                    OnServerLog("建议以管理员身份运行程序以自动配置防火墙");
                }
                else
                {
                    OnServerLog("程序运行在管理员权限下，防火墙规则将自动配置");
                }
            }
            catch (Exception ex)
            {
                OnServerLog($"检查防火墙状态时出错: {ex.Message}");
            }
            
            return Task.CompletedTask;
        }

        private void OpenBrowserButton_Click(object sender, RoutedEventArgs e)
        {
            if (_server.IsRunning)
            {
                // Uses the detected LAN address, not localhost, so the local browser goes through
                // the same route a phone would use.
                var url = $"http://{GetLocalIPAddress()}:{_server.Port}";
                try
                {
                    // 使用专用的ProcessStartInfo来打开浏览器
                    var startInfo = new ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"无法打开浏览器: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("请先启动服务器", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void UpdateUI()
        {
            bool isRunning = _server.IsRunning;
            
            // 更新按钮状态
            StartStopButton.Content = isRunning ? "停止服务器" : "启动服务器";
            StartStopButton.Background = isRunning ? 
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60)) : // Red
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 152, 219)); // Blue
            
            // 更新状态文本
            StatusText.Text = isRunning ? "服务器运行中" : "服务器已停止";
            StatusIndicator.Fill = isRunning ? 
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96)) : // Green
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60)); // Red
            
            // 更新IP地址
            if (isRunning)
            {
                IpAddressText.Text = $"服务器地址: http://{GetLocalIPAddress()}:{_server.Port}";
            }
            else
            {
                IpAddressText.Text = "服务器地址: 未启动";
            }
            
            // 更新连接的客户端
            ConnectedClientsText.Text = $"已连接设备: {_connectedClients}";
            
            // 更新验证码显示
            UpdateVerificationCodeDisplay();
            
            // 更新二维码
            UpdateQRCode();
        }

        private void OnServerLog(string message)
        {
            // Server events can arrive on non-UI threads. Dispatcher.Invoke blocks the caller
            // until the UI thread has written the log line.
            Dispatcher.Invoke(() =>
            {
                // 写入日志文件
                LogService.WriteInfo(message);
                
                // 输出到控制台
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
            });
        }

        private void OnClientConnected()
        {
            Dispatcher.Invoke(() =>
            {
                // The counter is touched only inside Dispatcher.Invoke, so increments and
                // decrements from different threads never race.
                _connectedClients++;
                UpdateUI();
            });
        }

        private void OnClientDisconnected()
        {
            Dispatcher.Invoke(() =>
            {
                // Clamped at zero so an extra disconnect event, such as one arriving after the
                // server was recreated, cannot drive the count negative.
                _connectedClients = Math.Max(0, _connectedClients - 1);
                UpdateUI();
            });
        }

        private string GetLocalIPAddress()
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    // Connecting a UDP socket sends no packet; it only makes the OS pick the
                    // outbound interface, whose address becomes the LAN IP shown to phones. With
                    // no route, Connect throws and the catch falls back to "localhost", which a
                    // phone cannot reach.
                    socket.Connect("8.8.8.8", 65530);
                    var endPoint = socket.LocalEndPoint as IPEndPoint;
                    return endPoint?.Address.ToString() ?? "localhost";
                }
            }
            catch
            {
                return "localhost";
            }
        }

        /// <summary>
        /// 设置变化事件处理
        /// </summary>
        private void OnSettingsChanged(AppSettings settings)
        {
            // 如果服务器正在运行，刷新界面
            if (_server.IsRunning)
            {
                UpdateUI();
            }
            
            // 更新托盘图标可见性
            if (_notifyIcon != null)
            {
                // Tray icon visibility follows the setting directly, even while the window is
                // shown.
                _notifyIcon.Visible = settings.MinimizeToTray;
            }
            
            // 更新输入模拟器的剪切板文本保留选项
            InputSimulator.PreserveClipboardTextAfterSend = settings.PreserveClipboardTextAfterSend;
            
            OnServerLog($"设置已更新 - 端口: {settings.Port}, 自动启动: {settings.AutoStart}, 开机自启: {settings.StartWithWindows}, 最小化到托盘: {settings.MinimizeToTray}, 保留剪贴板文本: {settings.PreserveClipboardTextAfterSend}");
        }
        
        private void HomeTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("Home");
        }
        
        private void FilesTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("Files");
            RefreshFilesList();
        }
        
        private void SettingsTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("Settings");
        }
        
        private void SwitchToTab(string tabName)
        {
            // 隐藏所有内容
            HomeContent.Visibility = Visibility.Collapsed;
            FilesContent.Visibility = Visibility.Collapsed;
            SettingsContent.Visibility = Visibility.Collapsed;
            
            // 重置所有按钮状态
            HomeTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(149, 165, 166));
            FilesTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(149, 165, 166));
            SettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(149, 165, 166));
            
            // 显示选中的内容并设置按钮状态
            switch (tabName)
            {
                case "Home":
                    HomeContent.Visibility = Visibility.Visible;
                    HomeTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 152, 219));
                    break;
                case "Files":
                    FilesContent.Visibility = Visibility.Visible;
                    FilesTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 152, 219));
                    break;
                case "Settings":
                    SettingsContent.Visibility = Visibility.Visible;
                    SettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 152, 219));
                    break;
            }
        }

        private void UpdateQRCode()
        {
            if (_server.IsRunning)
            {
                string url;
                
                // 根据验证码设置决定URL内容
                if (_settingsService.Settings.RequireVerificationCode)
                {
                    // 需要验证码时，使用包含验证码的URL
                    url = $"http://{GetLocalIPAddress()}:{_server.Port}?code={_settingsService.Settings.CurrentVerificationCode}";
                    QRStatusText.Text = "扫描二维码快速连接（自动验证）";
                }
                else
                {
                    // 不需要验证码时，使用简单URL
                    url = $"http://{GetLocalIPAddress()}:{_server.Port}";
                    QRStatusText.Text = "扫描二维码快速连接";
                }
                
                _currentServerUrl = url;
                
                try
                {
                    GenerateQRCode(url);
                }
                catch (Exception ex)
                {
                    OnServerLog($"生成二维码失败: {ex.Message}");
                    QRStatusText.Text = "二维码生成失败";
                }
            }
            else
            {
                QRCodeImage.Source = null;
                QRStatusText.Text = "请先启动服务器";
                _currentServerUrl = "";
            }
        }

        private void GenerateQRCode(string url)
        {
            try
            {
                using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                using QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                using QRCode qrCode = new QRCode(qrCodeData);
                
                // 20 pixels per QR module; ECC level Q tolerates roughly a quarter of the symbol
                // being damaged.
                using Bitmap qrCodeImage = qrCode.GetGraphic(20);
                
                // 转换为WPF可用的格式
                var bitmapImage = ConvertBitmapToBitmapImage(qrCodeImage);
                QRCodeImage.Source = bitmapImage;
            }
            catch (Exception ex)
            {
                OnServerLog($"生成二维码失败: {ex.Message}");
            }
        }

        private BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image read-only so it can be shared across threads.
                bitmapImage.Freeze(); // 使其可以跨线程使用
                
                return bitmapImage;
            }
        }
        
        private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL is empty while the server is stopped, so the copy is skipped.
            if (!string.IsNullOrEmpty(_currentServerUrl))
            {
                try
                {
                    System.Windows.Clipboard.SetText(_currentServerUrl);
                    OnServerLog("地址已复制到剪贴板");
                }
                catch (Exception ex)
                {
                    OnServerLog($"复制失败: {ex.Message}");
                }
            }
        }
        
        private void RefreshQRButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateQRCode();
        }
        
        // 文件管理方法
        private void InitializeFileManagement()
        {
            // 确保目录存在
            if (!Directory.Exists(_filesDirectory))
            {
                Directory.CreateDirectory(_filesDirectory);
            }
            
            FilesListView.ItemsSource = _filesList;
        }
        
        private void RefreshFilesList()
        {
            try
            {
                _filesList.Clear();
                
                if (Directory.Exists(_filesDirectory))
                {
                    // Only top-level files are listed; subfolders are skipped.
                    var files = Directory.GetFiles(_filesDirectory);
                    foreach (var file in files)
                    {
                        _filesList.Add(new RemoteControl.Desktop.Models.FileInfo(file));
                    }
                }
                
                FileCountText.Text = $"共 {_filesList.Count} 个文件";
            }
            catch (Exception ex)
            {
                OnServerLog($"刷新文件列表失败: {ex.Message}");
            }
        }
        
        private void OpenFilesFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Directory.Exists(_filesDirectory))
                {
                    Process.Start("explorer.exe", _filesDirectory);
                }
                else
                {
                    Directory.CreateDirectory(_filesDirectory);
                    Process.Start("explorer.exe", _filesDirectory);
                }
            }
            catch (Exception ex)
            {
                OnServerLog($"打开文件夹失败: {ex.Message}");
            }
        }
        
        private void RefreshFilesButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshFilesList();
        }
        
        private void ClearFilesButton_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("确定要删除所有文件吗？此操作不可撤销。", "确认删除", 
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // Stops at the first file that cannot be deleted; files already deleted stay
                    // gone and the list is not refreshed.
                    var files = Directory.GetFiles(_filesDirectory);
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                    
                    RefreshFilesList();
                    OnServerLog($"已删除 {files.Length} 个文件");
                }
                catch (Exception ex)
                {
                    OnServerLog($"清空文件失败: {ex.Message}");
                }
            }
        }
        
        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string filePath)
            {
                try
                {
                    var psi = new ProcessStartInfo()
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    OnServerLog($"打开文件失败: {ex.Message}");
                }
            }
        }
        
        private void DeleteFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string filePath)
            {
                var fileName = Path.GetFileName(filePath);
                if (System.Windows.MessageBox.Show($"确定要删除文件 '{fileName}' 吗？", "确认删除", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        File.Delete(filePath);
                        RefreshFilesList();
                        OnServerLog($"已删除文件: {fileName}");
                    }
                    catch (Exception ex)
                    {
                        OnServerLog($"删除文件失败: {ex.Message}");
                    }
                }
            }
        }
        
        private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 验证端口号
                if (_settingsService.Settings.Port < 1 || _settingsService.Settings.Port > 65535)
                {
                    System.Windows.MessageBox.Show("端口号必须在1-65535之间", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // 获取当前服务器端口（如果正在运行）
                var currentPort = _server.IsRunning ? GetCurrentServerPort() : -1;
                var portChanged = currentPort != -1 && currentPort != _settingsService.Settings.Port;
                
                // 设置输入模拟器的剪切板文本保留选项
                InputSimulator.PreserveClipboardTextAfterSend = _settingsService.Settings.PreserveClipboardTextAfterSend;
                
                // Settings are saved before the restart, so a failed restart still leaves the new
                // values on disk.
                _settingsService.SaveSettings();
                OnServerLog("设置已保存");
                
                // 如果服务器正在运行，重启以应用新设置
                if (_server.IsRunning)
                {
                    // 重新创建服务器实例以应用新设置
                    try
                    {
                        // A new SimpleServer is built from the saved settings so the new port and
                        // options take effect. The handlers are attached again because the old
                        // instance's subscriptions do not carry over. _connectedClients is not
                        // reset here.
                        _server.Stop();
                        _server = new SimpleServer(_settingsService.Settings);
                        _server.OnLog += OnServerLog;
                        _server.OnClientConnected += OnClientConnected;
                        _server.OnClientDisconnected += OnClientDisconnected;
                        _server.Start();
                        OnServerLog("服务器已重启以应用新设置");
                        
                        // 如果端口发生更改，重新配置防火墙
                        if (portChanged)
                        {
                            OnServerLog("检测到端口更改，正在重新配置防火墙规则...");
                            
                            // 异步配置防火墙，不阻塞UI
                            _ = Task.Run(async () => await _server.ConfigureFirewallRulesAsync());
                            
                            // 显示防火墙配置提示
                            ShowFirewallConfigurationInfo(_settingsService.Settings.Port);
                        }
                    }
                    catch (Exception ex)
                    {
                        OnServerLog($"重启服务器失败: {ex.Message}");
                    }
                }
                
                UpdateUI();
            }
            catch (Exception ex)
            {
                OnServerLog($"保存设置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取当前服务器端口
        /// </summary>
        private int GetCurrentServerPort()
        {
            try
            {
                // 端口框已改动设置中的端口，正在监听的端口由服务器自己保存
                return _server.Port;
            }
            catch
            {
                return -1;
            }
        }
        
        /// <summary>
        /// 显示防火墙配置信息
        /// </summary>
        private Task ShowFirewallConfigurationInfo(int port)
        {
            try
            {
                // 检查是否有管理员权限来自动配置防火墙
                var isAdmin = FirewallService.IsRunningAsAdministrator();
                
                if (!isAdmin)
                {
                    // 没有管理员权限，显示手动配置说明
                    var result = System.Windows.MessageBox.Show(
                        $"端口已更改为 {port}。\n\n" +
                        "为确保手机能正常连接，系统需要配置防火墙规则。\n" +
                        "由于当前未以管理员身份运行，无法自动配置。\n\n" +
                        "解决方案：\n" +
                        "1. 右键以管理员身份重新运行程序（推荐）\n" +
                        "2. 手动在Windows防火墙中添加端口规则\n\n" +
                        "是否查看详细的手动配置步骤？",
                        "防火墙配置提醒",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        ShowManualFirewallInstructions(port);
                    }
                }
                else
                {
                    // 有管理员权限，防火墙配置会自动进行
                    OnServerLog("程序运行在管理员权限下，防火墙规则将自动配置");
                }
            }
            catch (Exception ex)
            {
                OnServerLog($"检查防火墙配置时出错: {ex.Message}");
            }
            
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// 显示手动防火墙配置说明
        /// </summary>
        private void ShowManualFirewallInstructions(int port)
        {
            var instructions = $"手动配置Windows防火墙规则：\n\n" +
                             $"方法一：通过Windows安全中心\n" +
                             $"1. 按 Win + I 打开设置\n" +
                             $"2. 点击「更新和安全」→「Windows安全中心」\n" +
                             $"3. 点击「防火墙和网络保护」\n" +
                             $"4. 点击「高级设置」\n" +
                             $"5. 选择左侧「入站规则」\n" +
                             $"6. 点击右侧「新建规则...」\n" +
                             $"7. 选择「端口」→「下一步」\n" +
                             $"8. 选择「TCP」，输入端口号：{port}\n" +
                             $"9. 选择「允许连接」\n" +
                             $"10. 勾选所有网络类型，完成配置\n\n" +
                             $"方法二：通过命令行（以管理员身份运行CMD）\n" +
                             $"输入命令：\n" +
                             $"netsh advfirewall firewall add rule name=\"LynkCtrl Port {port}\" dir=in action=allow protocol=TCP localport={port}\n\n" +
                             $"配置完成后，手机就能正常连接了。";
            
            System.Windows.MessageBox.Show(instructions, 
                                         "防火墙配置详细步骤", 
                                         MessageBoxButton.OK, 
                                         MessageBoxImage.Information);
        }
        
        private void ResetSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("确定要重置所有设置为默认值吗？", "确认重置", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _settingsService.ResetToDefaults();
                OnServerLog("设置已重置为默认值");
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            // Timer disposal comes after server stop; a tick already queued to the Dispatcher can
            // still fire during shutdown.
            _server?.Stop();
            _notifyIcon?.Dispose();
            _verificationCodeTimer?.Stop();
            _verificationCodeTimer?.Dispose();
            base.OnClosed(e);
        }
        
        private void InitializeNotifyIcon()
        {
            _notifyIcon = new NotifyIcon();
            
            // 使用项目中的logo图标
            try
            {
                // 首先尝试使用应用程序根目录下的图标
                string iconPath = "icon.ico";
                // A relative path resolves against the current working directory, which differs
                // from the exe folder when started by the OS at logon, hence the second try under
                // BaseDirectory.
                if (!File.Exists(iconPath))
                {
                    // 如果根目录没有，尝试使用应用程序基目录
                    iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                }
                
                if (File.Exists(iconPath))
                {
                    _notifyIcon.Icon = new Icon(iconPath);
                }
                else
                {
                    throw new FileNotFoundException("图标文件未找到");
                }
            }
            catch (Exception ex)
            {
                // 如果图标文件不存在，使用默认图标
                Console.WriteLine($"加载图标文件失败: {ex.Message}，使用默认图标");
                _notifyIcon.Icon = CreateSimpleIcon();
            }
            
            _notifyIcon.Text = "灵控LynkCtrl";
            _notifyIcon.Visible = _settingsService.Settings.MinimizeToTray;
            
            // 左键点击显示窗口
            _notifyIcon.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left)
                {
                    ShowWindow();
                }
            };
            
            // 右键菜单
            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("显示窗口", null, (s, e) => ShowWindow());
            contextMenu.Items.Add("退出", null, (s, e) => ExitApplication());
            _notifyIcon.ContextMenuStrip = contextMenu;
        }
        
        private System.Drawing.Icon CreateSimpleIcon()
        {
            // 创建一个简单的16x16图标
            using var bitmap = new Bitmap(16, 16);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(System.Drawing.Color.Blue);
            graphics.FillEllipse(System.Drawing.Brushes.White, 2, 2, 12, 12);
            graphics.FillEllipse(System.Drawing.Brushes.Blue, 4, 4, 8, 8);
            // GetHicon makes an unmanaged icon handle; Icon.FromHandle does not take ownership of
            // it, and disposing the bitmap does not free it.
            return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
        
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && _settingsService.Settings.MinimizeToTray)
            {
                Hide();
                // _notifyIcon is created in the constructor before any window event can fire, so
                // the null-forgiving operator holds.
                _notifyIcon!.Visible = true;
                _notifyIcon.ShowBalloonTip(2000, "灵控LynkCtrl", "应用已最小化到托盘", ToolTipIcon.Info);
            }
        }
        
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless the tray Exit item set _isClosing, closing with tray mode on only hides the
            // window; OnClosed and the server shutdown then never run.
            if (!_isClosing && _settingsService.Settings.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
                _notifyIcon!.Visible = true;
                _notifyIcon.ShowBalloonTip(2000, "Remote Control", "应用已最小化到托盘，单击图标可重新显示", ToolTipIcon.Info);
            }
        }
        
        private void ShowWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // The tray icon is hidden again on restore even when MinimizeToTray is on, so it
            // appears only while the window is hidden.
            _notifyIcon!.Visible = false;
        }
        
        private void ExitApplication()
        {
            _isClosing = true;
            // Setting _isClosing first lets Window_Closing allow the close.
            Close();
        }
        
        private void InitializeVerificationCode()
        {
            // 生成初始验证码
            GenerateNewVerificationCode();
            
            // 初始化验证码刷新定时器（5分钟）
            _verificationCodeTimer = new System.Timers.Timer(300000); // 5 minutes
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the new code and the
            // UI updates that follow are marshalled to the UI thread.
            _verificationCodeTimer.Elapsed += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    GenerateNewVerificationCode();
                });
            };
            _verificationCodeTimer.Start();
        }
        
        private void GenerateNewVerificationCode()
        {
            // RandomNumberGenerator.GetInt32's upper bound is exclusive, so codes run 1000 to 9998
            // and are always four digits.
            var newCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 9999).ToString();
            _settingsService.Settings.CurrentVerificationCode = newCode;
            
            OnServerLog($"验证码已更新，验证码功能状态: {_settingsService.Settings.RequireVerificationCode}");
            UpdateVerificationCodeDisplay();
            
            // 如果启用了验证码功能，立即更新二维码
            if (_settingsService.Settings.RequireVerificationCode)
            {
                // The QR code is refreshed only when verification is on, because the plain URL
                // does not contain the code.
                UpdateQRCode();
            }
        }
        
        private void UpdateVerificationCodeDisplay()
        {
            // The code is shown only while the server runs and verification is on; it keeps
            // rotating in the background either way.
            if (_settingsService.Settings.RequireVerificationCode && _server.IsRunning)
            {
                VerificationCodeBorder.Visibility = System.Windows.Visibility.Visible;
                VerificationCodeText.Text = _settingsService.Settings.CurrentVerificationCode;
            }
            else
            {
                VerificationCodeBorder.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        
        private void RefreshCodeButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateNewVerificationCode();
            OnServerLog("验证码已手动刷新");
        }
        
        private void BrowseUploadPathButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    folderDialog.Description = "选择文件上传保存路径";
                    folderDialog.ShowNewFolderButton = true;
                    
                    // 设置初始目录
                    if (!string.IsNullOrEmpty(_settingsService.Settings.FileUploadPath) && 
                        Directory.Exists(_settingsService.Settings.FileUploadPath))
                    {
                        folderDialog.SelectedPath = _settingsService.Settings.FileUploadPath;
                    }
                    else
                    {
                        // 默认使用下载文件夹下的RemoteControl目录
                        var downloadsPath = AppSettings.DefaultUploadPath;
                        folderDialog.SelectedPath = downloadsPath;
                    }
                    
                    if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // This is saved immediately, unlike the other settings, which wait for the
                        // Save button.
                        _settingsService.Settings.FileUploadPath = folderDialog.SelectedPath;
                        _settingsService.SaveSettings();
                        OnServerLog($"文件上传路径已更改为: {folderDialog.SelectedPath}");
                        
                        // 如果选择的文件夹不存在，则创建它
                        if (!Directory.Exists(folderDialog.SelectedPath))
                        {
                            Directory.CreateDirectory(folderDialog.SelectedPath);
                            OnServerLog($"已创建目录: {folderDialog.SelectedPath}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"选择文件夹时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                OnServerLog($"选择文件夹失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 初始化快捷键管理
        /// </summary>
        private void InitializeShortcutManagement()
        {
            try
            {
                OnServerLog("开始初始化快捷键管理");
                
                // 初始化默认快捷键
                _settingsService.Settings.InitializeDefaultShortcuts();
                OnServerLog($"快捷键初始化完成，共有 {_settingsService.Settings.CustomShortcuts.Count} 个快捷键");
                
                // 绑定数据到网格
                CustomShortcutsDataGrid.ItemsSource = _settingsService.Settings.CustomShortcuts;
                
                // 监听集合变化，确保同步到网页端
                _settingsService.Settings.CustomShortcuts.CollectionChanged += async (s, e) =>
                {
                    try
                    {
                        OnServerLog("检测到快捷键集合变化，正在保存设置");
                        _settingsService.SaveSettings();
                        
                        // 如果服务器正在运行，实时同步到网页端
                        if (_server != null)
                        {
                            await _server.BroadcastShortcutsUpdate();
                        }
                        
                        OnServerLog("快捷键已同步到网页端");
                    }
                    catch (Exception ex)
                    {
                        OnServerLog($"同步快捷键到网页端失败: {ex.Message}");
                    }
                };
                
                OnServerLog("快捷键管理初始化完成");
            }
            catch (Exception ex)
            {
                OnServerLog($"快捷键管理初始化失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 添加新快捷键
        /// </summary>
        private void AddShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new ShortcutEditDialog();
                if (dialog.ShowDialog() == true)
                {
                    var newShortcut = dialog.Shortcut;
                    
                    // 检查是否重复
                    if (_settingsService.Settings.CustomShortcuts.Any(s => 
                        s.Keys.Equals(newShortcut.Keys, StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.MessageBox.Show($"快捷键 '{newShortcut.Keys}' 已存在！", "重复快捷键", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    _settingsService.Settings.CustomShortcuts.Add(newShortcut);
                    _settingsService.SaveSettings();
                    OnServerLog($"已添加快捷键: {newShortcut.DisplayText}");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"添加快捷键时出错: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                OnServerLog($"添加快捷键失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 编辑快捷键
        /// </summary>
        private async void EditShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button && button.Tag is CustomShortcut shortcut)
                {
                    var dialog = new ShortcutEditDialog(shortcut);
                    if (dialog.ShowDialog() == true)
                    {
                        var editedShortcut = dialog.Shortcut;
                        
                        // 检查是否与其他快捷键重复（排除当前编辑的快捷键）
                        if (_settingsService.Settings.CustomShortcuts.Any(s => 
                            s != shortcut && s.Keys.Equals(editedShortcut.Keys, StringComparison.OrdinalIgnoreCase)))
                        {
                            System.Windows.MessageBox.Show($"快捷键 '{editedShortcut.Keys}' 已存在！", "重复快捷键", 
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        
                        // 更新快捷键属性
                        shortcut.Name = editedShortcut.Name;
                        shortcut.Keys = editedShortcut.Keys;
                        shortcut.Description = editedShortcut.Description;
                        
                        // SyncShortcutsToWeb catches its own errors, so a failed broadcast is only
                        // logged and the edit still stands.
                        await SyncShortcutsToWeb();
                        OnServerLog($"已更新快捷键: {shortcut.DisplayText}");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"编辑快捷键时出错: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                OnServerLog($"编辑快捷键失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 删除快捷键
        /// </summary>
        private void DeleteShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button && button.Tag is CustomShortcut shortcut)
                {
                    // 检查是否是系统快捷键
                    if (shortcut.IsSystemShortcut)
                    {
                        System.Windows.MessageBox.Show("系统快捷键不能删除，只能编辑！", "操作限制", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    
                    var result = System.Windows.MessageBox.Show(
                        $"确定要删除快捷键 '{shortcut.DisplayText}' 吗？", 
                        "确认删除", 
                        MessageBoxButton.YesNo, 
                        MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        _settingsService.Settings.CustomShortcuts.Remove(shortcut);
                        _settingsService.SaveSettings();
                        OnServerLog($"已删除快捷键: {shortcut.DisplayText}");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"删除快捷键时出错: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                OnServerLog($"删除快捷键失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 重置快捷键到默认状态
        /// </summary>
        private async void ResetShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = System.Windows.MessageBox.Show(
                    "确定要重置所有快捷键到默认状态吗？\n\n" +
                    "这将删除所有自定义快捷键并恢复默认配置。", 
                    "确认重置", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // 重置快捷键到默认状态
                    _settingsService.Settings.ResetShortcutsToDefault();
                    
                    // 同步到网页端
                    await SyncShortcutsToWeb();
                    
                    OnServerLog($"已重置快捷键到默认状态，共 {_settingsService.Settings.CustomShortcuts.Count} 个快捷键");
                    System.Windows.MessageBox.Show("快捷键已重置到默认状态！", "重置完成", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"重置快捷键时出错: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                OnServerLog($"重置快捷键失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 同步快捷键配置到网页端
        /// </summary>
        private async Task SyncShortcutsToWeb()
        {
            try
            {
                // 保存设置
                _settingsService.SaveSettings();
                
                // 如果服务器正在运行，通知内部服务类更新快捷键
                if (_server != null)
                {
                    await _server.BroadcastShortcutsUpdate();
                }
                
                OnServerLog("快捷键已同步到网页端");
            }
            catch (Exception ex)
            {
                OnServerLog($"同步快捷键到网页端失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 快捷键启用状态变化事件
        /// </summary>
        private async void ShortcutEnabled_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // 同步到网页端
                await SyncShortcutsToWeb();
                
                // 统计启用的快捷键数量
                var enabledCount = _settingsService.Settings.CustomShortcuts.Count(s => s.IsEnabled);
                OnServerLog($"快捷键启用状态已更新，当前启用 {enabledCount} 个快捷键");
            }
            catch (Exception ex)
            {
                OnServerLog($"更新快捷键启用状态失败: {ex.Message}");
            }
        }
    }
}
