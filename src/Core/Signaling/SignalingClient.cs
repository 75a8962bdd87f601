/*
 * Keeps one WebSocket connection to the signaling server and turns its traffic into events.
 * ConnectAsync opens the socket under a fresh cancellation token, then starts a 20-second ping
 * timer and a background receive loop. That loop reassembles each message, hands binary messages
 * to OnScreenFrameReceived and routes text messages by action name to typed events. All sends pass
 * through one semaphore. When a connection fails or drops, a single background loop retries with
 * growing delays until connected, unless Disconnect or Dispose was called.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesk.Core.Signaling
{
    public class SignalingClient : IDisposable
    {
        /// <summary>
        /// Replaced, not reused, on each connect or reconnect attempt, and set to null by
        /// InternalDisconnect.
        /// </summary>
        private ClientWebSocket? _ws;
        /// <summary>
        /// One source per connection, whose token that connection's receive loop watches.
        /// InternalDisconnect and the reconnect loop cancel it before the socket is replaced.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// ClientWebSocket allows only one send in progress at a time, so text actions, pings and
        /// binary frames all wait on this one-slot semaphore.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private bool _isDisposed;
        /// <summary>
        /// Set by Disconnect and cleared by ConnectAsync. While it is set, no reconnect loop
        /// starts, and a running one stops at its next check.
        /// </summary>
        private bool _isExplicitDisconnect;
        /// <summary>
        /// Keeps a second reconnect loop from starting while one is running.
        /// </summary>
        private bool _isReconnecting;
        /// <summary>
        /// The URL of the last ConnectAsync call, reused by reconnect attempts.
        /// </summary>
        private string? _lastUrl;
        private System.Threading.Timer? _pingTimer;
        public bool AutoReconnect { get; set; } = true;

        /// <summary>
        /// True only in the Open state; Connecting, CloseSent and the other states count as not
        /// connected, which turns sends into no-ops.
        /// </summary>
        public bool IsConnected => _ws != null && _ws.State == WebSocketState.Open;

        public event Action? OnConnected;
        public event Action? OnDisconnected;

        public event Action<string, string>? OnSessionReady; // session_id, otp
        public event Action<JsonElement>? OnSessionIncomingRequest;
        public event Action<string>? OnSessionWaitingApproval; // message
        public event Action<JsonElement>? OnSessionAccepted;
        public event Action<JsonElement>? OnSessionPeerJoined;
        public event Action? OnSessionEnd;

        public event Action<byte[]>? OnScreenFrameReceived;
        public event Action? OnRequestKeyframeReceived;
        public event Action<MouseEventPayload>? OnMouseMoveReceived;
        public event Action<MouseEventPayload>? OnMouseDownReceived;
        public event Action<MouseEventPayload>? OnMouseUpReceived;
        public event Action<MouseEventPayload>? OnMouseWheelReceived;
        public event Action<KeyEventPayload>? OnKeyDownReceived;
        public event Action<KeyEventPayload>? OnKeyUpReceived;
        public event Action<ChatMessagePayload>? OnChatReceived;
        public event Action<SystemActionPayload>? OnSystemActionReceived;
        public event Action<ClipboardPayload>? OnClipboardReceived;
        public event Action<FsListPayload>? OnFsListReceived;
        public event Action<FsListResponsePayload>? OnFsListResponseReceived;
        public event Action<NewClientNotification>? OnNewClientWaiting;
        public event Action<JsonElement>? OnLiveQueueUpdated;

        public event Action<string>? OnErrorMessage;

        public async Task ConnectAsync(string? customUrl = null)
        {
            _isExplicitDisconnect = false;
            // Tears down any previous connection without raising OnDisconnected. Cancelling its
            // token makes the old receive loop exit quietly instead of reconnecting.
            InternalDisconnect(notify: false);

            _lastUrl = customUrl ?? RemoteDesk.Core.Config.AppConfig.WsUrl;
            _cts = new CancellationTokenSource();
            _ws = new ClientWebSocket();
            
            // Ativa o Keep-Alive nativo de WebSocket a cada 15 segundos
            _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            
            try
            {
                await _ws.ConnectAsync(new Uri(_lastUrl), _cts.Token);
                // The ping timer and OnConnected come before the receive loop starts, and the loop
                // is not awaited, so ConnectAsync returns as soon as the handshake succeeds.
                StartPingTimer();
                OnConnected?.Invoke();

                _ = ReceiveLoopAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                // On failure, subscribers get OnDisconnected and a background reconnect loop may
                // start, yet the wrapped exception is still thrown. A caller can therefore see an
                // error even though a later retry connects and raises OnConnected.
                OnDisconnected?.Invoke();
                if (AutoReconnect && !_isExplicitDisconnect)
                {
                    StartReconnectLoop();
                }
                throw new Exception("Não foi possível conectar ao servidor de sinalização: " + ex.Message, ex);
            }
        }

        public void Disconnect()
        {
            _isExplicitDisconnect = true;
            InternalDisconnect(notify: true);
        }

        /// <summary>
        /// The close handshake is only started, not awaited, before the socket is disposed.
        /// OnDisconnected is raised from finally, so it fires even if teardown throws.
        /// </summary>
        private void InternalDisconnect(bool notify)
        {
            try
            {
                StopPingTimer();
                _cts?.Cancel();
                if (_ws != null)
                {
                    if (_ws.State == WebSocketState.Open)
                    {
                        try { _ = _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None); } catch { }
                    }
                    _ws.Dispose();
                    _ws = null;
                }
            }
            catch { }
            finally
            {
                if (notify) 
                {
                    OnDisconnected?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sends an application-level ping action every 20 seconds, the first after 20, on top of
        /// the 15-second WebSocket keep-alive. Ticks while not connected are skipped, and the
        /// earlier stop means only one timer exists.
        /// </summary>
        private void StartPingTimer()
        {
            StopPingTimer();
            _pingTimer = new System.Threading.Timer(async _ =>
            {
                if (IsConnected)
                {
                    try
                    {
                        await SendActionAsync("ping", new { });
                    }
                    catch { }
                }
            }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        }

        private void StopPingTimer()
        {
            try
            {
                _pingTimer?.Dispose();
                _pingTimer = null;
            }
            catch { }
        }

        /// <summary>
        /// async void, so callers start it and move on. The delay grows by a second per attempt and
        /// caps at 5 seconds: attempt 1 waits min(2000+1000, 5000) = 3000 ms, attempt 2 waits 4000
        /// ms, and later attempts wait 5000 ms. Failed attempts are swallowed without events. The
        /// loop ends on success, explicit disconnect or dispose, or when another path has
        /// connected.
        /// </summary>
        private async void StartReconnectLoop()
        {
            if (_isReconnecting || _isExplicitDisconnect || _isDisposed) return;
            _isReconnecting = true;

            int attempt = 0;
            while (!_isExplicitDisconnect && !IsConnected && !_isDisposed)
            {
                attempt++;
                int delayMs = Math.Min(2000 + (attempt * 1000), 5000);
                await Task.Delay(delayMs);

                // Rechecked after the wait because Disconnect, Dispose or a manual ConnectAsync
                // may have run in the meantime.
                if (_isExplicitDisconnect || IsConnected || _isDisposed) break;

                try
                {
                    // Each attempt cancels the previous token and discards the old socket, since a
                    // ClientWebSocket cannot connect again once a connect has been tried.
                    _cts?.Cancel();
                    _cts?.Dispose();
                    _cts = new CancellationTokenSource();
                    _ws?.Dispose();
                    _ws = new ClientWebSocket();
                    _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);

                    await _ws.ConnectAsync(new Uri(_lastUrl ?? RemoteDesk.Core.Config.AppConfig.WsUrl), _cts.Token);

                    if (_ws.State == WebSocketState.Open)
                    {
                        // Same start-up order as ConnectAsync: clear the flag, start pings, raise
                        // OnConnected, then run the receive loop on the new token.
                        _isReconnecting = false;
                        StartPingTimer();
                        OnConnected?.Invoke();
                        _ = ReceiveLoopAsync(_cts.Token);
                        return;
                    }
                }
                catch { }
            }

            _isReconnecting = false;
        }

        public async Task SendActionAsync(string action, object payload)
        {
            // Actions sent while disconnected are dropped, not queued. Errors are logged rather
            // than thrown, so the returned task does not tell callers whether anything was sent.
            if (!IsConnected || _ws == null) return;
            try
            {
                // We send BOTH "action" and "type" for full backwards compatibility.
                var wrap = new
                {
                    type = action,
                    action = action,
                    payload = payload
                };
                // Serialization happens before the lock is taken, so the lock is held only for the
                // socket write.
                string json = JsonSerializer.Serialize(wrap);
                byte[] bytes = Encoding.UTF8.GetBytes(json);

                await _sendLock.WaitAsync();
                try
                {
                    // The state is checked again inside the lock because the socket may have
                    // closed while this send waited.
                    if (_ws.State == WebSocketState.Open)
                    {
                        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
                finally { _sendLock.Release(); }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Signaling] Erro ao enviar {action}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the whole array as one binary message through the same lock as text actions. Like
        /// SendActionAsync, it drops the frame when disconnected and only logs errors.
        /// </summary>
        public async Task SendBinaryFrameAsync(byte[] frameData)
        {
            if (!IsConnected || _ws == null) return;
            try
            {
                await _sendLock.WaitAsync();
                try
                {
                    if (_ws.State == WebSocketState.Open)
                    {
                        await _ws.SendAsync(new ArraySegment<byte>(frameData), WebSocketMessageType.Binary, true, CancellationToken.None);
                    }
                }
                finally { _sendLock.Release(); }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Signaling] Erro ao enviar frame binário: {ex.Message}");
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            // One 64 KB buffer is reused. A larger message arrives in several ReceiveAsync chunks
            // that are appended to a per-message MemoryStream until EndOfMessage, so a 150 KB
            // frame needs at least three reads.
            byte[] buffer = new byte[1024 * 64];
            try
            {
                while (!ct.IsCancellationRequested && _ws != null && _ws.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A close frame tears the connection down with notification and may start
                        // a reconnect before the loop returns.
                        if (result.MessageType == WebSocketMessageType.Close || result.CloseStatus.HasValue)
                        {
                            InternalDisconnect(notify: true);
                            if (AutoReconnect && !_isExplicitDisconnect)
                            {
                                StartReconnectLoop();
                            }
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    ms.Seek(0, SeekOrigin.Begin);
                    // Handlers run inline on this loop, so a slow handler delays the next message.
                    // An exception from a frame handler reaches the catch below, and the finally
                    // block then tears the connection down and may reconnect.
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        var frameData = ms.ToArray();
                        OnScreenFrameReceived?.Invoke(frameData);
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        string text = Encoding.UTF8.GetString(ms.ToArray());
                        ProcessTextMessage(text);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Console.WriteLine($"[Signaling] Conexão encerrada: {ex.Message}");
            }
            finally
            {
                // A cancelled token means Disconnect, a close frame or a new ConnectAsync has
                // already torn this connection down; doing it again would notify twice or end
                // the new connection.
                if (!ct.IsCancellationRequested)
                {
                    InternalDisconnect(notify: true);
                    if (AutoReconnect && !_isExplicitDisconnect)
                    {
                        StartReconnectLoop();
                    }
                }
            }
        }

        /// <summary>
        /// The action name comes from action, or from type when action is missing or null; an empty
        /// name ends processing. Names without a matching case are ignored. Any parse failure or
        /// handler exception is caught and logged, so one bad message does not stop the receive
        /// loop.
        /// </summary>
        private void ProcessTextMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Extract action name first — try new "action" field, fall back to legacy "type"
                string action = (root.TryGetProperty("action", out var aProp) ? aProp.GetString() : null)
                              ?? (root.TryGetProperty("type", out var aProp2) ? aProp2.GetString() : "")
                              ?? "";
                if (string.IsNullOrEmpty(action)) return;
                
                // Without a payload property this stays the default, undefined JsonElement. Cases
                // that read from it then throw and are logged, and cases that pass it on hand
                // subscribers an undefined element.
                JsonElement payload = default;
                if (root.TryGetProperty("payload", out var pProp))
                {
                    payload = pProp;
                }
                
                switch (action)
                {
                    case "sessionReady":
                        // Both session_id and otp must be present; GetProperty throws when either
                        // is missing, so the event is not raised.
                        string sid = payload.GetProperty("session_id").GetString() ?? "";
                        string otp = payload.GetProperty("otp").GetString() ?? "";
                        OnSessionReady?.Invoke(sid, otp);
                        break;
                        
                    case "sessionIncomingRequest":
                        OnSessionIncomingRequest?.Invoke(payload);
                        break;
                        
                    case "sessionWaitingApproval":
                        string msgInfo = payload.TryGetProperty("message", out var mProp) ? mProp.GetString() ?? "Solicitação enviada. Aguardando o cliente autorizar a conexão na tela..." : "Solicitação enviada. Aguardando o cliente autorizar a conexão na tela...";
                        OnSessionWaitingApproval?.Invoke(msgInfo);
                        break;
                        
                    case "sessionAccepted":
                        OnSessionAccepted?.Invoke(payload);
                        break;

                    case "sessionPeerJoined":
                        OnSessionPeerJoined?.Invoke(payload);
                        break;

                    case "sessionEnd":
                        OnSessionEnd?.Invoke();
                        break;
                        
                    case "newClientWaiting":
                        // Payloads are deserialized with default JsonSerializer options, so
                        // property names must match the payload types' declared JSON names
                        // exactly, including case.
                        var ncNotif = JsonSerializer.Deserialize<NewClientNotification>(payload.GetRawText());
                        if (ncNotif != null)
                        {
                            OnNewClientWaiting?.Invoke(ncNotif);
                        }
                        break;

                    case "liveQueueUpdate":
                    // Both queue messages go to the same event with the raw payload.
                    case "liveQueueState":
                        OnLiveQueueUpdated?.Invoke(payload);
                        break;
                        
                    case "mouseMove":
                        var mouseMove = JsonSerializer.Deserialize<MouseEventPayload>(payload.GetRawText());
                        if (mouseMove != null) OnMouseMoveReceived?.Invoke(mouseMove);
                        break;
                        
                    case "mouseDown":
                        var mouseDown = JsonSerializer.Deserialize<MouseEventPayload>(payload.GetRawText());
                        if (mouseDown != null) OnMouseDownReceived?.Invoke(mouseDown);
                        break;
                        
                    case "mouseUp":
                        var mouseUp = JsonSerializer.Deserialize<MouseEventPayload>(payload.GetRawText());
                        if (mouseUp != null) OnMouseUpReceived?.Invoke(mouseUp);
                        break;
                        
                    case "mouseWheel":
                        var mouseWheel = JsonSerializer.Deserialize<MouseEventPayload>(payload.GetRawText());
                        if (mouseWheel != null) OnMouseWheelReceived?.Invoke(mouseWheel);
                        break;
                        
                    case "keyDown":
                        var kd = JsonSerializer.Deserialize<KeyEventPayload>(payload.GetRawText());
                        if (kd != null) OnKeyDownReceived?.Invoke(kd);
                        break;
                        
                    case "keyUp":
                        var ku = JsonSerializer.Deserialize<KeyEventPayload>(payload.GetRawText());
                        if (ku != null) OnKeyUpReceived?.Invoke(ku);
                        break;
                        
                    case "chatMsg":
                        var chat = JsonSerializer.Deserialize<ChatMessagePayload>(payload.GetRawText());
                        if (chat != null) OnChatReceived?.Invoke(chat);
                        break;
                        
                    case "systemAction":
                        var sys = JsonSerializer.Deserialize<SystemActionPayload>(payload.GetRawText());
                        if (sys != null) OnSystemActionReceived?.Invoke(sys);
                        break;
                        
                    case "clipboard":
                        var clip = JsonSerializer.Deserialize<ClipboardPayload>(payload.GetRawText());
                        if (clip != null) OnClipboardReceived?.Invoke(clip);
                        break;
                        
                    case "fsList":
                        var fsl = JsonSerializer.Deserialize<FsListPayload>(payload.GetRawText());
                        if (fsl != null) OnFsListReceived?.Invoke(fsl);
                        break;
                        
                    case "fsListResponse":
                        var fsr = JsonSerializer.Deserialize<FsListResponsePayload>(payload.GetRawText());
                        if (fsr != null) OnFsListResponseReceived?.Invoke(fsr);
                        break;

                    case "requestKeyframe":
                        OnRequestKeyframeReceived?.Invoke();
                        break;

                    case "error":
                        // A message property that is null yields one fallback text, while a
                        // missing message property yields a different one.
                        string erroMsg = payload.TryGetProperty("message", out var m2) ? m2.GetString() ?? "Erro desconhecido" : "Erro no servidor";
                        OnErrorMessage?.Invoke(erroMsg);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Signaling] Erro ao parsear mensagem JSON: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once. Disconnect blocks any reconnect and raises OnDisconnected before the send
        /// semaphore is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            Disconnect();
            _sendLock.Dispose();
        }
    }
}
