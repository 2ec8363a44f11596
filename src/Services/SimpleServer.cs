using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RemoteControl.Desktop.Models;

namespace RemoteControl.Desktop.Services
{
    /// <summary>
    /// 手机在浏览器中打开的控制服务器（Kestrel）：提供控制页面，通过 WebSocket 接收文本和快捷键，接收上传的文件
    /// </summary>
    public class SimpleServer
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// 已通过验证的连接，以及各自的发送锁（WebSocket 同一时间只能有一个发送）
        /// </summary>
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        /// <summary>
        /// 事件按顺序在单独的任务上触发：主窗口的处理程序会 Dispatcher.Invoke 到界面线程，
        /// 而 Start 和 Stop 就在界面线程上调用，所以请求处理从不等待事件处理程序
        /// </summary>
        private readonly Channel<Action> _events = Channel.CreateUnbounded<Action>();
        private WebApplication? _app;

        public event Action<string>? OnLog;
        public event Action? OnClientConnected;
        public event Action? OnClientDisconnected;

        public bool IsRunning => _app != null;

        /// <summary>
        /// 正在监听的端口；设置页改了端口后，在重启服务器之前仍是原来的端口
        /// </summary>
        public int Port { get; private set; }

        public SimpleServer(AppSettings settings)
        {
            _settings = settings;
            _ = Task.Run(RaiseEventsAsync);
        }

        public void Start()
        {
            if (_app != null) return;

            var port = _settings.Port;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenAnyIP(port);
                options.Limits.MaxRequestBodySize = null;
            });

            var app = builder.Build();
            app.UseWebSockets();
            app.MapGet("/", ServePageAsync);
            app.Map("/ws", HandleWebSocketAsync);
            app.MapPost("/upload", HandleUploadAsync);

            try
            {
                // 在线程池上启动，界面线程同步等待时不会死锁
                Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log($"服务器启动失败: {ex.Message}");
                Task.Run(() => app.DisposeAsync().AsTask()).GetAwaiter().GetResult();
                throw;
            }

            _app = app;
            Port = port;
            Log($"服务器已启动，端口: {port}");
            _ = ConfigureFirewallRulesAsync();
        }

        /// <summary>
        /// 停止监听并断开所有手机；端口立即释放，不等待任何事件处理程序
        /// </summary>
        public void Stop()
        {
            var app = _app;
            if (app == null) return;
            _app = null;

            // 已取消的令牌让 Kestrel 释放端口后直接中断所有连接，不做优雅关闭
            Task.Run(async () =>
            {
                await app.StopAsync(new CancellationToken(true));
                await app.DisposeAsync();
            }).GetAwaiter().GetResult();
            Log("服务器已停止");
        }

        /// <summary>
        /// 把启用的快捷键发给所有已连接的手机；服务器停止时没有连接，什么也不做
        /// </summary>
        public async Task BroadcastShortcutsUpdate()
        {
            var message = CreateShortcutsMessage();
            foreach (var (socket, sendLock) in _clients)
            {
                try
                {
                    await SendAsync(socket, sendLock, message);
                }
                catch (Exception ex)
                {
                    Log($"向手机发送快捷键列表失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 以管理员身份运行时用 netsh 添加监听端口的入站规则，否则只记录提示
        /// </summary>
        public async Task ConfigureFirewallRulesAsync()
        {
            if (!FirewallService.IsRunningAsAdministrator())
            {
                Log("未以管理员身份运行，无法自动配置防火墙；如果手机无法连接，请以管理员身份运行或手动添加端口规则");
                return;
            }

            var ruleName = $"RemoteControl Port {Port}";
            try
            {
                // 先删除同名规则，避免每次启动都添加一条重复的规则
                await RunNetshAsync($"advfirewall firewall delete rule name=\"{ruleName}\"");
                var exitCode = await RunNetshAsync($"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={Port}");
                Log(exitCode == 0 ? $"已添加防火墙规则: {ruleName}" : $"添加防火墙规则失败，netsh 返回: {exitCode}");
            }
            catch (Exception ex)
            {
                Log($"配置防火墙规则失败: {ex.Message}");
            }
        }

        private static async Task<int> RunNetshAsync(string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true })!;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        private async Task ServePageAsync(HttpContext context)
        {
            Log($"{context.Connection.RemoteIpAddress} 打开了控制页面");
            context.Response.ContentType = "text/html; charset=utf-8";
            await using var page = typeof(SimpleServer).Assembly.GetManifestResourceStream("index.html")!;
            await page.CopyToAsync(context.Response.Body);
        }

        private bool IsCodeAccepted(HttpContext context)
        {
            return !_settings.RequireVerificationCode ||
                   string.Equals((string?)context.Request.Query["code"], _settings.CurrentVerificationCode);
        }

        private async Task HandleWebSocketAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var address = context.Connection.RemoteIpAddress;
            if (!IsCodeAccepted(context))
            {
                Log($"{address} 验证码错误，已拒绝连接");
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "验证码错误", CancellationToken.None);
                return;
            }

            var sendLock = new SemaphoreSlim(1, 1);
            _clients[socket] = sendLock;
            Raise(() => OnClientConnected?.Invoke());
            Log($"{address} 已连接");
            try
            {
                await SendAsync(socket, sendLock, CreateShortcutsMessage());
                string? message;
                while ((message = await ReceiveAsync(socket)) != null)
                {
                    await SendAsync(socket, sendLock, HandleMessage(message));
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log($"{address} 连接异常: {ex.Message}");
            }
            finally
            {
                _clients.TryRemove(socket, out _);
                Raise(() => OnClientDisconnected?.Invoke());
                Log($"{address} 已断开连接");
            }
        }

        /// <summary>
        /// 执行手机发来的一条消息：{"type":"text","text":...} 或 {"type":"shortcut","keys":...}，返回结果消息
        /// </summary>
        private string HandleMessage(string message)
        {
            try
            {
                using var json = JsonDocument.Parse(message);
                var type = json.RootElement.GetProperty("type").GetString();
                switch (type)
                {
                    case "text":
                        var text = json.RootElement.GetProperty("text").GetString() ?? "";
                        Log($"收到文本输入，共 {text.Length} 个字符");
                        InputSimulator.SendText(text);
                        return CreateResultMessage(true, "文本已发送");
                    case "shortcut":
                        var keys = json.RootElement.GetProperty("keys").GetString() ?? "";
                        Log($"收到快捷键: {keys}");
                        InputSimulator.SendShortcut(keys);
                        return CreateResultMessage(true, $"已执行 {keys}");
                    default:
                        throw new InvalidOperationException($"未知的消息类型: {type}");
                }
            }
            catch (Exception ex)
            {
                Log($"执行手机请求失败: {ex.Message}");
                return CreateResultMessage(false, ex.Message);
            }
        }

        private async Task HandleUploadAsync(HttpContext context)
        {
            var address = context.Connection.RemoteIpAddress;
            if (!IsCodeAccepted(context))
            {
                Log($"{address} 验证码错误，已拒绝上传");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var directory = _settings.GetUploadDirectory();
            try
            {
                // 只取文件名，不带任何目录部分
                var fileName = Path.GetFileName((string?)context.Request.Query["name"] ?? "");
                var filePath = Path.Combine(directory, fileName);
                Log($"{address} 正在上传文件: {fileName}");
                Directory.CreateDirectory(directory);
                await using (var file = File.Create(filePath))
                {
                    await context.Request.Body.CopyToAsync(file);
                }
                Log($"文件已保存: {filePath}");
            }
            catch (Exception ex)
            {
                Log($"文件上传失败: {ex.Message}");
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return;
            }

            if (_settings.OpenFolderAfterUpload)
            {
                try
                {
                    Process.Start("explorer.exe", directory);
                }
                catch (Exception ex)
                {
                    Log($"打开文件夹失败: {ex.Message}");
                }
            }
        }

        private string CreateShortcutsMessage()
        {
            var shortcuts = _settings.CustomShortcuts
                .Where(s => s.IsEnabled)
                .Select(s => new { name = s.Name, keys = s.Keys, description = s.Description })
                .ToList();
            return JsonSerializer.Serialize(new { type = "shortcuts", shortcuts });
        }

        private static string CreateResultMessage(bool success, string message)
        {
            return JsonSerializer.Serialize(new { type = "result", success, message });
        }

        private static async Task SendAsync(WebSocket socket, SemaphoreSlim sendLock, string message)
        {
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// 读取一条完整的文本消息；对方关闭连接时返回 null
        /// </summary>
        private static async Task<string?> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        private void Log(string message)
        {
            Raise(() => OnLog?.Invoke(message));
        }

        private void Raise(Action raise)
        {
            _events.Writer.TryWrite(raise);
        }

        private async Task RaiseEventsAsync()
        {
            await foreach (var raise in _events.Reader.ReadAllAsync())
            {
                try
                {
                    raise();
                }
                catch
                {
                    // 事件处理程序的异常不影响服务器
                }
            }
        }
    }
}
