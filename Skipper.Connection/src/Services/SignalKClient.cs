using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Connection.Services
{
    /// <summary>
    /// Signal K wire client: the websocket stream (subscribe, deltas) and REST GETs of the server.
    /// </summary>
    public sealed class SignalKClient : IDisposable
    {
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private ClientWebSocket? _socket;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Each JSON message of the stream: the hello message and the deltas.
        /// </summary>
        public event Action<JObject>? MessageReceived;

        /// <summary>
        /// Raised once the stream ends, with the reason when it failed.
        /// </summary>
        public event Action<Exception?>? Closed;

        public bool IsOpen => _socket?.State == WebSocketState.Open;

        /// <summary>
        /// Opens ws://host/signalk/v1/stream?subscribe=none and reads it in the background.
        /// </summary>
        public async Task ConnectAsync(Uri serverUri, CancellationToken token = default)
        {
            await DisconnectAsync();
            var builder = new UriBuilder(serverUri) { Scheme = serverUri.Scheme == "https" ? "wss" : "ws", Path = "/signalk/v1/stream", Query = "subscribe=none" };
            _socket = new ClientWebSocket();
            _cts = new CancellationTokenSource();
            await _socket.ConnectAsync(builder.Uri, token);
            _ = Task.Run(() => ReceiveLoop(_socket, _cts.Token));
        }

        public async Task DisconnectAsync()
        {
            var socket = _socket;
            _socket = null;
            _cts?.Cancel();
            if (socket?.State == WebSocketState.Open)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch (WebSocketException) { }
            }
            socket?.Dispose();
        }

        public Task SubscribeAsync(IEnumerable<string> paths) => SendAsync(new SubscribeMessage
        {
            Subscribe = paths.Select(p => new SubscribeMessagePath { Path = p, Period = 1000, Policy = "ideal", MinPeriod = 200 }).ToArray()
        });

        /// <summary>
        /// The server only takes an unsubscribe of every path; callers subscribe again what they keep.
        /// </summary>
        public Task UnsubscribeAllAsync() => SendAsync(new SubscribeMessage
        {
            Context = "*",
            Unsubscribe = [new SubscribeMessagePath { Path = "*" }]
        });

        private async Task SendAsync(SubscribeMessage message)
        {
            var socket = _socket;
            if (socket?.State != WebSocketState.Open)
                return;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            await _sendLock.WaitAsync();
            try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[16384];
            var message = new MemoryStream();
            Exception? error = null;
            try
            {
                while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    if (JToken.Parse(text) is JObject json)
                        MessageReceived?.Invoke(json);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex; }
            if (!token.IsCancellationRequested)
                Closed?.Invoke(error);
        }

        /// <summary>
        /// GETs a path of the server (such as /skServer/plugins) and parses its JSON.
        /// </summary>
        public async Task<JToken> GetJsonAsync(Uri serverUri, string path)
        {
            var text = await _http.GetStringAsync(new Uri(serverUri, path));
            return JToken.Parse(text);
        }

        public void Dispose()
        {
            _ = DisconnectAsync();
            _http.Dispose();
        }
    }
}
