/*
 * Keeps one client WebSocket to a URL built from the API base URL, sends JSON actions and turns
 * incoming JSON messages into .NET events. ConnectAsync must succeed before SubscribeSessionAsync
 * or SendAgentRequestAsync can be used, because EnviarAsync throws when the socket is not open. A
 * background task reads frames, joins fragments into whole messages and hands each to Despachar.
 * The current socket, its token source and the receive task are shared fields that are swapped on
 * reconnect. Every event except the connect notice is raised on the receive task's thread, not the
 * caller's.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelviLor.Providers
{
    /// <summary>
    /// Each property mirrors one field of an agent_response message. The nullable numbers stay null
    /// when the JSON leaves them out.
    /// </summary>
    public class AgentResponseEventArgs : EventArgs
    {
        public string EventName { get; set; }
        public string RequestId { get; set; }
        public string SessionId { get; set; }
        public string Status { get; set; }
        public string Content { get; set; }
        public JArray Citations { get; set; }
        public string MessageId { get; set; }
        public int? InputTokens { get; set; }
        public int? OutputTokens { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool Retryable { get; set; }
        public int? ChunkIndex { get; set; }
        public bool IsThinking { get; set; }
        public string Step { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// True by default, which matches Despachar treating a missing "is_final" as final.
        /// </summary>
        public bool IsFinal { get; set; } = true;
        public string ActionGroupName { get; set; }
    }

    public class WebSocketConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public string SocketId { get; set; }
    }

    public class WebSocketErrorEventArgs : EventArgs
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string SessionId { get; set; }
    }

    public class FileScanResultEventArgs : EventArgs
    {
        public string FileId { get; set; }
        public string SessionId { get; set; }
        public string PartnerId { get; set; }
        public string FileName { get; set; }
        public string ScanStatus { get; set; }
        public string UploadStatus { get; set; }
        public long Timestamp { get; set; }

        public bool IsClean => string.Equals(ScanStatus, "NO_THREATS_FOUND", StringComparison.OrdinalIgnoreCase);
        public bool IsThreat => string.Equals(ScanStatus, "THREATS_FOUND", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any status other than the two known strings, including null or empty, counts as an
        /// error. So exactly one of IsClean, IsThreat and IsError is true for any ScanStatus.
        /// </summary>
        public bool IsError => !IsClean && !IsThreat;
    }
    /// <summary>
    /// The proxy's WebSocket: one connection, a receive loop that turns each JSON message into one
    /// event, and the subscribe and agent_request messages.
    /// </summary>
    public class WebSocketProvider : IDisposable
    {
        private readonly string _url;
        private readonly BelviLor.Core.Models.AIChatConfig _config;
        /// <summary>
        /// A gate with a single slot that EnviarAsync holds for each send.
        /// </summary>
        private readonly SemaphoreSlim _envio = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced on each successful connect. The receive loop compares its own socket against
        /// this field to decide whether to report a disconnect.
        /// </summary>
        private ClientWebSocket _socket;
        private CancellationTokenSource _cts;
        /// <summary>
        /// The running receive loop. DisconnectAsync waits on it for a bounded time.
        /// </summary>
        private Task _recepcao;
        /// <summary>
        /// Set once by Dispose. The receive loop checks it so that no disconnect event follows a
        /// dispose.
        /// </summary>
        private bool _disposed;

        public WebSocketProvider(string url, BelviLor.Core.Models.AIChatConfig config)
        {
            _url = url;
            _config = config;
        }

        public event EventHandler<AgentResponseEventArgs> AgentResponseReceived;
        public event EventHandler<WebSocketConnectionEventArgs> ConnectionStateChanged;
        public event EventHandler<WebSocketErrorEventArgs> ErrorOccurred;
        public event EventHandler<FileScanResultEventArgs> FileScanResultReceived;

        public bool IsConnected
        {
            // Only the Open state counts. In Connecting, CloseSent, CloseReceived or Aborted this
            // reads false, so ConnectAsync builds a new socket in those states.
            get { return _socket != null && _socket.State == WebSocketState.Open; }
        }

        /// <summary>http becomes ws and https wss, plus /ws. Example: "https://api.x/" gives "wss://api.x/ws".</summary>
        public static string DeriveWebSocketUrl(string apiBaseUrl)
        {
            // Trailing slashes are trimmed so the result never ends in "//ws". A null input gives
            // "/ws", and text without an http or https scheme is kept as is, so "api.x" gives
            // "api.x/ws".
            var url = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "wss://" + url.Substring("https://".Length);
            }
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                url = "ws://" + url.Substring("http://".Length);
            }
            return url + "/ws";
        }

        /// <summary>
        /// Opens the socket with the JWT as Bearer (through the config's proxy when set) and starts
        /// the receive loop. Does nothing when already connected; a failure is thrown.
        /// </summary>
        public async Task ConnectAsync(string jwt)
        {
            if (IsConnected)
            {
                return;
            }
            var socket = new ClientWebSocket();
            // The header must be set before ConnectAsync because it travels in the opening
            // handshake.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + jwt);
            if (_config != null && _config.UseProxy && !string.IsNullOrWhiteSpace(_config.ProxyHost))
            {
                // A ProxyPort of 0 or less falls back to 8080. For example, host "p" with port -1
                // gives a proxy at p:8080.
                int port = _config.ProxyPort > 0 ? _config.ProxyPort : 8080;
                var proxy = new WebProxy(_config.ProxyHost.Trim(), port) { BypassProxyOnLocal = false };
                if (!string.IsNullOrEmpty(_config.ProxyUser))
                {
                    // Credentials are attached only when a user name is set, and a null password
                    // is sent as empty.
                    proxy.Credentials = new NetworkCredential(_config.ProxyUser, _config.ProxyPassword ?? string.Empty);
                }
                socket.Options.Proxy = proxy;
            }

            // A new token source for each connection. The loop started below receives this token
            // directly, so cancelling it ends only the loop for this socket.
            var cts = new CancellationTokenSource();
            try
            {
                // Building the Uri is inside the try as well, so a malformed URL or a refused
                // handshake disposes the new socket before the exception is rethrown.
                await socket.ConnectAsync(new Uri(_url), cts.Token).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            // The new socket is stored before the old one is disposed. The old loop therefore
            // fails its ReferenceEquals check and ends without raising a false disconnect.
            var anterior = _socket;
            _socket = socket;
            anterior?.Dispose();
            _cts = cts;
            // Raised on the caller's thread before the loop starts, with SocketId left null.
            ConnectionStateChanged?.Invoke(this, new WebSocketConnectionEventArgs { IsConnected = true });
            // The loop gets the local socket and token rather than reading the fields, so a later
            // reconnect cannot redirect it.
            _recepcao = Task.Run(() => ReceberAsync(socket, cts.Token));
        }

        public Task SubscribeSessionAsync(string sessionId)
        {
            // Sent through EnviarAsync as one compact JSON text frame, which throws if the socket
            // is not open.
            return EnviarAsync(new JObject
            {
                ["action"] = "subscribe",
                ["session_id"] = sessionId
            });
        }

        /// <summary>Sends one agent_request with a new request_id; the reply comes as events.</summary>
        public Task SendAgentRequestAsync(string sessionId, string prompt, string[] fileUrls, object userContext)
        {
            // Null or blank entries are dropped and the rest are trimmed. A null array gives an
            // empty "files" list.
            var files = new JArray();
            foreach (var url in fileUrls ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    files.Add(url.Trim());
                }
            }
            // The request_id is created here and not returned to the caller. Despachar copies any
            // "request_id" found on a reply into RequestId.
            var mensagem = new JObject
            {
                ["action"] = "agent_request",
                ["session_id"] = sessionId,
                ["prompt"] = prompt,
                ["files"] = files,
                ["request_id"] = Guid.NewGuid().ToString()
            };
            if (userContext != null)
            {
                // The object is serialized with default JSON settings under the key "userContext".
                // The key is omitted entirely when userContext is null.
                mensagem["userContext"] = JToken.FromObject(userContext);
            }
            return EnviarAsync(mensagem);
        }

        /// <summary>Closes the socket; the receive loop then raises ConnectionStateChanged.</summary>
        public async Task DisconnectAsync()
        {
            // Takes a local copy of the field so the whole method works on the same socket even if
            // a reconnect swaps the field.
            var socket = _socket;
            if (socket == null)
            {
                return;
            }
            try
            {
                // A close frame is sent only from Open or CloseReceived. Any other state goes
                // straight to waiting on the loop.
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                }
                var recepcao = _recepcao;
                if (recepcao != null)
                {
                    // Waits up to 2 seconds for the loop to see the server's close reply. A
                    // timeout is not treated as an error.
                    await Task.WhenAny(recepcao, Task.Delay(2000)).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            // Cancelling afterwards ends a loop that is still blocked in ReceiveAsync. The socket
            // field is kept, and IsConnected then reads false.
            _cts?.Cancel();
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Because _disposed is set before Abort, the receive loop
            // skips its disconnect event.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                _cts?.Cancel();
                // Abort drops the connection without a close handshake.
                _socket?.Abort();
                _socket?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private async Task EnviarAsync(JObject mensagem)
        {
            var socket = _socket;
            // Throws rather than queueing, so a message sent before connecting or after a drop is
            // lost to the caller as an InvalidOperationException.
            if (socket == null || socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("WebSocket não conectado.");
            }
            // The text is encoded before the gate is taken, so the gate covers only the send
            // itself.
            var bytes = Encoding.UTF8.GetBytes(mensagem.ToString(Formatting.None));
            // One send at a time: the socket refuses concurrent sends.
            await _envio.WaitAsync().ConfigureAwait(false);
            try
            {
                // The whole message goes out as one final text frame. No cancellation token is
                // passed, so a stalled send keeps the gate held.
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _envio.Release();
            }
        }

        private async Task ReceberAsync(ClientWebSocket socket, CancellationToken ct)
        {
            // Reads go into a 16 KB buffer, and longer messages build up in mensagem across
            // several reads.
            var buffer = new byte[16384];
            var mensagem = new System.IO.MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // When the server closes, the loop sends its own close to finish the handshake
                    // and then leaves.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                        }
                        break;
                    }
                    mensagem.Write(buffer, 0, r.Count);
                    // A fragment that is not the end of a message keeps accumulating until
                    // EndOfMessage arrives.
                    if (!r.EndOfMessage)
                    {
                        continue;
                    }
                    // Decoding only the whole message keeps a multi-byte UTF-8 character that was
                    // split across reads intact. SetLength(0) then reuses the stream for the next
                    // message.
                    var texto = Encoding.UTF8.GetString(mensagem.ToArray());
                    mensagem.SetLength(0);
                    // Handlers run on this loop's thread, so a slow handler delays reading the
                    // next message.
                    Despachar(texto);
                }
            }
            catch (Exception)
            {
                // A dropped connection, an abort or a cancel ends the loop like a close.
            }
            // A socket replaced by a reconnect closes quietly.
            if (!_disposed && ReferenceEquals(socket, _socket))
            {
                // Raised once per loop exit, from the receive thread.
                ConnectionStateChanged?.Invoke(this, new WebSocketConnectionEventArgs { IsConnected = false });
            }
        }

        /// <summary>
        /// One JSON message becomes one event by its "type"; unknown types are ignored. A handler
        /// that throws does not stop the loop.
        /// </summary>
        private void Despachar(string texto)
        {
            try
            {
                // Invalid JSON, a non-object root, or a field that cannot be cast makes the whole
                // message drop through the catch without any event.
                var m = JObject.Parse(texto);
                var tipo = (string)m["type"];
                // A missing "type" reads as null and matches no branch.
                if (tipo == "agent_response")
                {
                    // A missing "retryable" or "is_thinking" becomes false and a missing
                    // "is_final" becomes true. A non-numeric "input_tokens" throws and drops the
                    // message.
                    AgentResponseReceived?.Invoke(this, new AgentResponseEventArgs
                    {
                        EventName = tipo,
                        RequestId = (string)m["request_id"],
                        SessionId = (string)m["session_id"],
                        Status = (string)m["status"],
                        Content = (string)m["content"],
                        Citations = m["citations"] as JArray,
                        MessageId = (string)m["message_id"],
                        InputTokens = (int?)m["input_tokens"],
                        OutputTokens = (int?)m["output_tokens"],
                        ErrorCode = (string)m["error_code"],
                        ErrorMessage = (string)m["error_message"],
                        Retryable = (bool?)m["retryable"] ?? false,
                        ChunkIndex = (int?)m["chunk_index"],
                        IsThinking = (bool?)m["is_thinking"] ?? false,
                        Step = (string)m["step"],
                        Label = (string)m["label"],
                        IsFinal = (bool?)m["is_final"] ?? true,
                        ActionGroupName = (string)m["action_group_name"]
                    });
                }
                else if (tipo == "file_scan_result")
                {
                    // A missing "timestamp" becomes 0. The scan status text is copied as is for
                    // the flags on FileScanResultEventArgs.
                    FileScanResultReceived?.Invoke(this, new FileScanResultEventArgs
                    {
                        FileId = (string)m["file_id"],
                        SessionId = (string)m["session_id"],
                        PartnerId = (string)m["partner_id"],
                        FileName = (string)m["file_name"],
                        ScanStatus = (string)m["scan_status"],
                        UploadStatus = (string)m["upload_status"],
                        Timestamp = (long?)m["timestamp"] ?? 0
                    });
                }
                else if (tipo == "error")
                {
                    // A server-side error message, not a socket failure. Connection loss is
                    // reported only through ConnectionStateChanged.
                    ErrorOccurred?.Invoke(this, new WebSocketErrorEventArgs
                    {
                        Code = (string)m["code"],
                        Message = (string)m["message"],
                        SessionId = (string)m["session_id"]
                    });
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
