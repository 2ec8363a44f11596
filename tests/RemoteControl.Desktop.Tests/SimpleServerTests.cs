using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RemoteControl.Desktop.Models;
using RemoteControl.Desktop.Services;
using Xunit;

namespace RemoteControl.Desktop.Tests
{
    [Collection(InputStandIn.Name)]
    public class SimpleServerTests : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
        private readonly AppSettings _settings;
        private readonly SimpleServer _server;
        private readonly HttpClient _http;

        public SimpleServerTests()
        {
            InputStandIn.Reset();
            _settings = new AppSettings
            {
                Port = FreePort(),
                CurrentVerificationCode = "1234",
                FileUploadPath = Path.Combine(TestEnvironment.CreateTemporaryFolder(), "上传")
            };
            _settings.InitializeDefaultShortcuts();
            _server = new SimpleServer(_settings);
            _server.Start();
            _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_settings.Port}") };
        }

        public void Dispose()
        {
            _server.Stop();
            _http.Dispose();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task<ClientWebSocket> ConnectAsync(string code)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_settings.Port}/ws?code={code}"), CancellationToken.None);
            return socket;
        }

        /// <summary>Returns the next message, or null when the server closed the connection.</summary>
        private static async Task<JsonElement?> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[65536];
            var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(Patience).Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
        }

        private static async Task<JsonElement> RequestAsync(WebSocket socket, object message)
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            var reply = (await ReceiveAsync(socket))!.Value;
            Assert.Equal("result", reply.GetProperty("type").GetString());
            return reply;
        }

        private static string[] ShortcutKeys(JsonElement? message)
        {
            Assert.Equal("shortcuts", message!.Value.GetProperty("type").GetString());
            return message.Value.GetProperty("shortcuts").EnumerateArray().Select(s => s.GetProperty("keys").GetString()!).ToArray();
        }

        [Fact]
        public async Task ThePageIsServed()
        {
            var response = await _http.GetAsync("/");

            response.EnsureSuccessStatusCode();
            Assert.Equal("text/html", response.Content.Headers.ContentType!.MediaType);
            var page = await response.Content.ReadAsStringAsync();
            Assert.Contains("/ws?code=", page);
            Assert.Contains("/upload?name=", page);
        }

        [Fact]
        public async Task OnlyTheRightCodeCountsAndReceivesTheEnabledShortcuts()
        {
            var connected = 0;
            _server.OnClientConnected += () => Interlocked.Increment(ref connected);
            var stopped = new TaskCompletionSource();
            _server.OnLog += message => { if (message == "服务器已停止") stopped.TrySetResult(); };
            _settings.CustomShortcuts[0].IsEnabled = false;

            using var wrong = await ConnectAsync("9999");
            Assert.Null(await ReceiveAsync(wrong));
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, wrong.CloseStatus);

            using var right = await ConnectAsync("1234");
            var enabled = _settings.CustomShortcuts.Skip(1).Select(s => s.Keys).ToArray();
            Assert.Equal(enabled, ShortcutKeys(await ReceiveAsync(right)));

            _settings.RequireVerificationCode = false;
            using var withoutCode = await ConnectAsync("");
            Assert.Equal(enabled, ShortcutKeys(await ReceiveAsync(withoutCode)));

            // Events come in order, so every connection's has come once Stop's log line has.
            _server.Stop();
            await stopped.Task.WaitAsync(Patience);
            Assert.Equal(2, connected);
        }

        [Fact]
        public async Task ShortcutsAndTextReachTheInput()
        {
            using var phone = await ConnectAsync("1234");
            await ReceiveAsync(phone);

            Assert.True((await RequestAsync(phone, new { type = "shortcut", keys = "alt+f4" })).GetProperty("success").GetBoolean());
            Assert.True((await RequestAsync(phone, new { type = "text", text = "来自手机" })).GetProperty("success").GetBoolean());
            var failed = await RequestAsync(phone, new { type = "shortcut", keys = "alt+nokey" });

            Assert.False(failed.GetProperty("success").GetBoolean());
            Assert.Contains("nokey", failed.GetProperty("message").GetString());
            Assert.Equal("down 0x12\ndown 0x73\nup 0x73\nup 0x12\n" +
                         "down 0x11\ndown 0x56\npaste 来自手机\nup 0x56\nup 0x11\n", InputStandIn.Record);
        }

        [Fact]
        public async Task AnUploadLandsInTheUploadFolderUnderItsBareName()
        {
            var refused = await _http.PostAsync("/upload?name=a.txt&code=9999", new StringContent("x"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.False(Directory.Exists(_settings.FileUploadPath));

            var response = await _http.PostAsync("/upload?name=" + Uri.EscapeDataString("../其他/报告.txt") + "&code=1234",
                new StringContent("上传的内容"));

            response.EnsureSuccessStatusCode();
            Assert.Equal(new[] { Path.Combine(_settings.FileUploadPath, "报告.txt") }, Directory.GetFiles(_settings.FileUploadPath));
            Assert.Equal("上传的内容", File.ReadAllText(Path.Combine(_settings.FileUploadPath, "报告.txt")));
            Assert.False(Directory.Exists(Path.Combine(_settings.FileUploadPath, "..", "其他")));
        }

        [Fact]
        public async Task BroadcastReachesAConnectedPhoneAfterAChange()
        {
            using var phone = await ConnectAsync("1234");
            await ReceiveAsync(phone);

            _settings.CustomShortcuts.Add(new CustomShortcut { Name = "刷新", Keys = "f5", IsEnabled = true });
            await _server.BroadcastShortcutsUpdate();

            Assert.Equal("f5", ShortcutKeys(await ReceiveAsync(phone)).Last());
            await new SimpleServer(_settings).BroadcastShortcutsUpdate();
        }

        [Fact]
        public async Task StopReturnsWhileADisconnectHandlerWaitsForItAndThePortCanBeUsedAgain()
        {
            var taken = new SimpleServer(_settings);
            Assert.ThrowsAny<Exception>(taken.Start);
            Assert.False(taken.IsRunning);

            using var phone = await ConnectAsync("1234");
            await ReceiveAsync(phone);
            using var stopReturned = new ManualResetEventSlim();
            var disconnected = new TaskCompletionSource();
            _server.OnClientDisconnected += () =>
            {
                stopReturned.Wait(Patience);
                disconnected.TrySetResult();
            };

            // Stop runs on a thread of its own, as on the window's; it takes milliseconds, and a
            // second where it waits for the handler until Kestrel gives up on the connection.
            var stopping = new Thread(_server.Stop);
            stopping.Start();
            Assert.True(stopping.Join(TimeSpan.FromMilliseconds(500)));
            stopReturned.Set();
            await disconnected.Task.WaitAsync(Patience);
            Assert.False(_server.IsRunning);

            var restarted = new SimpleServer(_settings);
            restarted.Start();
            try
            {
                (await _http.GetAsync("/")).EnsureSuccessStatusCode();
            }
            finally
            {
                restarted.Stop();
            }
        }
    }
}
