/*
 * Finds other instances on the local network over UDP. One socket bound to DiscoveryPort both
 * sends this machine's JSON announcement every 4 seconds and receives other machines'
 * announcements. Announcements go to the limited broadcast address and to each interface's subnet
 * broadcast, and received ones are kept by device id in a shared concurrent dictionary. Start
 * launches the listen, broadcast and cleanup loops on one cancellation token, and Stop cancels
 * them. OnDevicesChanged fires when a new id arrives or when stale entries are pruned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesk.Core.Network
{
    // ─────────────────────────────────────────────────────────────────────────────
    //  MODELO DO DISPOSITIVO DESCOBERTO NA LAN
    // ─────────────────────────────────────────────────────────────────────────────
    public class DiscoveredLanDevice
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;

        /// <summary>Apelido amigável configurado pelo usuário (pode ser null/vazio).</summary>
        [JsonPropertyName("alias")]
        public string? Alias { get; set; }

        [JsonPropertyName("os")]
        public string Os { get; set; } = "Windows";

        /// <summary>Chave da Empresa do administrador do PC</summary>
        [JsonPropertyName("company_key")]
        public string? CompanyKey { get; set; }

        [JsonPropertyName("direct_port")]
        public int DirectPort { get; set; } = 21118;

        /// <summary>
        /// Not part of the JSON: the receiver fills IpAddress from the packet's source endpoint and
        /// LastSeen with the UTC time of receipt, which the cleanup loop compares against.
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Retorna o ID formatado como 262  336  819 (exibição amigável).
        /// </summary>
        public string DisplayId
        {
            // Dashes are stripped and whitespace trimmed first. Only a result of exactly nine
            // characters is split into three groups of three joined by two spaces, so
            // "123-456-789" gives "123  456  789". Any other length returns Id unchanged, dashes
            // included.
            get
            {
                string clean = (Id ?? "").Replace("-", "").Trim();
                if (clean.Length == 9)
                {
                    return $"{clean[0..3]}  {clean[3..6]}  {clean[6..9]}";
                }
                return Id ?? "";
            }
        }

        /// <summary>
        /// Retorna o apelido amigável, ou (fallback) o hostname, para a interface principal.
        /// </summary>
        public string DisplayName =>
            string.IsNullOrEmpty(Alias) ? Hostname : Alias;
    }

    // ─────────────────────────────────────────────────────────────────────────────
    //  SERVIÇO DE DESCOBERTA AUTOMÁTICA NA REDE LOCAL (UDP PORTA 21119)
    // ─────────────────────────────────────────────────────────────────────────────
    public static class LanDiscoveryService
    {
        public const int DiscoveryPort = 21119;

        /// <summary>
        /// Keyed by announced id, so a device that changes IP replaces its entry instead of adding
        /// one. The listen loop writes to it while the cleanup loop removes from it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DiscoveredLanDevice> _devices =
            new ConcurrentDictionary<string, DiscoveredLanDevice>();

        private static bool _isRunning = false;
        private static UdpClient? _udpClient;
        private static CancellationTokenSource? _cts;

        public static event Action<List<DiscoveredLanDevice>>? OnDevicesChanged;

        /// <summary>
        /// Builds a new list on every read, newest LastSeen first, so callers hold a snapshot that
        /// later discovery changes do not alter.
        /// </summary>
        public static List<DiscoveredLanDevice> DiscoveredDevices =>
            _devices.Values.OrderByDescending(d => d.LastSeen).ToList();

        public static void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();

            try
            {
                _udpClient = new UdpClient();
                _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                _udpClient.EnableBroadcast = true;

                // The three loops are started without being awaited and share _cts.Token, so one
                // Cancel in Stop ends all of them.
                _ = Task.Run(() => ListenLoopAsync(_cts.Token));
                _ = Task.Run(() => BroadcastLoopAsync(_cts.Token));
                _ = Task.Run(() => CleanupLoopAsync(_cts.Token));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAN Discovery] Falha ao iniciar UDP {DiscoveryPort}: {ex.Message}");
                Stop();
            }
        }

        public static void Stop()
        {
            // Cancelling first ends the delays in the broadcast and cleanup loops; closing the
            // socket then ends a pending receive. Discovered entries are not cleared, so after a
            // restart they stay until pruned.
            _isRunning = false;
            try
            {
                _cts?.Cancel();
                _udpClient?.Close();
                _udpClient?.Dispose();
                _udpClient = null;
            }
            catch { }
        }

        private static async Task ListenLoopAsync(CancellationToken ct)
        {
            // Runs until cancelled or until Stop nulls the socket. A packet that is not valid
            // JSON, lacks a string id or has a non-numeric direct_port throws inside the try and
            // is dropped, and the loop continues.
            while (!ct.IsCancellationRequested && _udpClient != null)
            {
                try
                {
                    var result = await _udpClient.ReceiveAsync(ct);
                    string json = Encoding.UTF8.GetString(result.Buffer);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "remotedesk_announce")
                    {
                        string id = root.GetProperty("id").GetString() ?? "";
                        // Packets carrying this machine's own DeviceId are skipped: the socket
                        // that broadcasts also receives on the port, so the local machine could
                        // otherwise list itself.
                        if (string.IsNullOrEmpty(id) || id == RemoteDesk.Core.Config.AppConfig.DeviceId) continue;

                        // A missing hostname falls back to PC and a missing os to Windows; a
                        // present but null string takes the same fallback.
                        string hostname = root.TryGetProperty("hostname", out var hp) ? hp.GetString() ?? "PC" : "PC";
                        string? alias = root.TryGetProperty("alias", out var ap) ? ap.GetString() : null;
                        string os = root.TryGetProperty("os", out var op) ? op.GetString() ?? "Windows" : "Windows";
                        string? companyKey = root.TryGetProperty("company_key", out var ck) ? ck.GetString() : null;
                        int port = root.TryGetProperty("direct_port", out var pp) ? pp.GetInt32() : 21118;

                        var device = new DiscoveredLanDevice
                        {
                            Id = id,
                            Hostname = hostname,
                            Alias = alias,
                            Os = os,
                            CompanyKey = companyKey,
                            DirectPort = port,
                            IpAddress = result.RemoteEndPoint.Address.ToString(),
                            LastSeen = DateTime.UtcNow
                        };

                        // A repeat announcement replaces the entry and refreshes LastSeen and IP,
                        // but only a first sighting raises OnDevicesChanged. Changed alias or
                        // hostname values of a known device are stored without an event.
                        bool isNew = !_devices.ContainsKey(id);
                        _devices[id] = device;
                        if (isNew)
                        {
                            NotifyChanged();
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        private static async Task BroadcastLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _udpClient != null)
            {
                try
                {
                    // Rebuilt every round, so changes to DeviceId or to the detected company key
                    // reach the next announcement. A null company key is replaced by a fixed
                    // fallback string. Alias is always the machine name here, and direct_port is
                    // always 21118.
                    var self = new
                    {
                        type = "remotedesk_announce",
                        id = RemoteDesk.Core.Config.AppConfig.DeviceId,
                        hostname = Environment.MachineName,
                        alias = Environment.MachineName,
                        os = "Windows",
                        company_key = RemoteDesk.Core.Config.AppConfig.DetectCompanyKey() ?? "EMP-0000-0000",
                        direct_port = 21118
                    };

                    string json = JsonSerializer.Serialize(self);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);

                    var broadcastAddrs = GetBroadcastAddresses();
                    foreach (var addr in broadcastAddrs)
                    {
                        try
                        {
                            await _udpClient.SendAsync(bytes, bytes.Length, new IPEndPoint(addr, DiscoveryPort));
                        }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }

                // Aguarda 4 segundos para o próximo broadcast automático
                try
                {
                    await Task.Delay(4000, ct);
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Every 6 seconds, removes devices not heard from for more than 12 seconds, which is three
        /// missed rounds at this code's 4-second interval. An entry can linger up to about 18
        /// seconds after its last packet, because a check at exactly 12 seconds does not remove it.
        /// </summary>
        private static async Task CleanupLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(6000, ct);
                }
                catch { break; }

                var now = DateTime.UtcNow;
                bool changed = false;
                foreach (var kv in _devices)
                {
                    if ((now - kv.Value.LastSeen).TotalSeconds > 12)
                    {
                        if (_devices.TryRemove(kv.Key, out _))
                        {
                            changed = true;
                        }
                    }
                }

                if (changed) NotifyChanged();
            }
        }

        /// <summary>
        /// Handlers run on the discovery loops' thread-pool threads and receive a fresh sorted
        /// snapshot. Any exception a handler throws is swallowed, so it cannot end a loop.
        /// </summary>
        private static void NotifyChanged()
        {
            try
            {
                OnDevicesChanged?.Invoke(DiscoveredDevices);
            }
            catch { }
        }

        private static List<IPAddress> GetBroadcastAddresses()
        {
            var list = new List<IPAddress>();
            list.Add(IPAddress.Broadcast);

            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

                foreach (var ni in interfaces)
                {
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && ua.IPv4Mask != null)
                        {
                            var address = ua.Address.GetAddressBytes();
                            var mask = ua.IPv4Mask.GetAddressBytes();
                            var broadcast = new byte[4];

                            for (int i = 0; i < 4; i++)
                            {
                                broadcast[i] = (byte)(address[i] | ~mask[i]);
                            }

                            list.Add(new IPAddress(broadcast));
                        }
                    }
                }
            }
            catch { }

            return list.Distinct().ToList();
        }
    }
}
