// STAND-IN, not the real RemoteDesk server: a small local replacement so that the client can be
// run and tested. It serves only what the client calls: GET /api/version, POST /api/auth/login
// (technicians from tecnicos.json) and the /ws signaling relay that pairs a technician with a
// registered computer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RemoteDesk.Stubs
{
    public record Technician(int Id, string Nome, string Username, string Password);

    public record LoginRequest(string? Username, string? Password);

    public static class RemoteDeskServer
    {
        public static void Main(string[] args) => Create(args).Run();

        /// <summary>
        /// Builds the server; --urls sets where it listens, --tecnicos the technicians file
        /// (default: tecnicos.json beside the program).
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();

            string tecnicosPath = app.Configuration["tecnicos"] ?? Path.Combine(AppContext.BaseDirectory, "tecnicos.json");
            var technicians = JsonSerializer.Deserialize<Technician[]>(File.ReadAllText(tecnicosPath), JsonSerializerOptions.Web)
                              ?? Array.Empty<Technician>();
            var relay = new SessionRelay();

            app.MapGet("/api/version", () => Results.Json(new { version = "stub-1.0" }));

            app.MapPost("/api/auth/login", (LoginRequest req) =>
            {
                var match = technicians.FirstOrDefault(t => t.Username == req.Username && t.Password == req.Password);
                return match == null
                    ? Results.Json(new { success = false, error = "Usuário ou senha incorretos." }, statusCode: StatusCodes.Status401Unauthorized)
                    : Results.Json(new { success = true, tecnico = new { id = match.Id, nome = match.Nome } });
            });

            app.UseWebSockets();
            app.Map("/ws", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                using var ws = await context.WebSockets.AcceptWebSocketAsync();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
                await relay.RunAsync(ws, cts.Token);
            });

            return app;
        }
    }

    /// <summary>
    /// Pairs a connection that asks for a session with the computer registered under that ID and
    /// forwards everything else between the two.
    /// </summary>
    public class SessionRelay
    {
        private sealed class Connection
        {
            public Connection(WebSocket socket) => Socket = socket;
            public WebSocket Socket { get; }
            public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);
            public Connection? Peer { get; set; }
            public string? DeviceId { get; set; }
        }

        private readonly ConcurrentDictionary<string, Connection> _devices = new();
        private readonly object _pairLock = new();

        public async Task RunAsync(WebSocket socket, CancellationToken ct)
        {
            var me = new Connection(socket);
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, ct);
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        await HandleTextAsync(me, message.ToArray());
                    }
                    else if (me.Peer is { } peer)
                    {
                        await SendAsync(peer, message.ToArray(), WebSocketMessageType.Binary);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
            {
            }
            finally
            {
                if (me.DeviceId != null) _devices.TryRemove(new(me.DeviceId, me));
                Connection? peer;
                lock (_pairLock)
                {
                    peer = me.Peer;
                    me.Peer = null;
                    if (peer != null && peer.Peer == me) peer.Peer = null;
                }
                if (peer != null) await SendActionAsync(peer, "sessionEnd", new { });
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                }
            }
        }

        private async Task HandleTextAsync(Connection me, byte[] data)
        {
            string action = "";
            JsonElement payload = default;
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                action = (root.TryGetProperty("action", out var a) ? a.GetString() : null)
                         ?? (root.TryGetProperty("type", out var t) ? t.GetString() : null) ?? "";
                if (root.TryGetProperty("payload", out var p)) payload = p.Clone();
            }
            catch (JsonException) { }

            if (action == "register" && payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("device_id", out var idProp) && idProp.GetString() is { Length: > 0 } deviceId)
            {
                me.DeviceId = deviceId;
                _devices[deviceId] = me;
            }
            else if (action == "sessionRequest")
            {
                string targetId = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("target_id", out var tp)
                    ? tp.GetString() ?? "" : "";
                if (_devices.TryGetValue(targetId, out var target) && target != me && target.Socket.State == WebSocketState.Open)
                {
                    lock (_pairLock)
                    {
                        me.Peer = target;
                        target.Peer = me;
                    }
                    await SendActionAsync(me, "sessionAccepted", new { session_id = targetId });
                    await SendActionAsync(target, "sessionPeerJoined", new { session_id = targetId });
                }
                else
                {
                    await SendActionAsync(me, "error", new { message = $"O computador {targetId} não está online." });
                }
            }
            else if (me.Peer is { } peer)
            {
                await SendAsync(peer, data, WebSocketMessageType.Text);
            }
        }

        private static Task SendActionAsync(Connection to, string action, object payload)
        {
            var json = JsonSerializer.Serialize(new { type = action, action, payload });
            return SendAsync(to, Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);
        }

        private static async Task SendAsync(Connection to, byte[] data, WebSocketMessageType type)
        {
            await to.SendLock.WaitAsync();
            try
            {
                if (to.Socket.State == WebSocketState.Open)
                {
                    await to.Socket.SendAsync(data, type, true, CancellationToken.None);
                }
            }
            catch (WebSocketException) { }
            finally { to.SendLock.Release(); }
        }
    }
}
