/*
 * Checks LAN discovery end to end on the lan0 interface. After Start, a UDP socket on the
 * discovery port waits for this computer's own announcement and checks its type and company key.
 * The test then broadcasts one announcement carrying this computer's ID and one carrying another
 * ID. The device list must hold only the other computer, and must empty again once that computer
 * stops announcing. The OnDevicesChanged handler turns list changes into one task for the device
 * appearing and one for its later removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RemoteDesk.Core.Config;
using RemoteDesk.Core.Network;
using Xunit;

namespace RemoteDesk.Tests
{
    public class LanDiscoveryTests
    {
        /// <summary>
        /// The address of lan0, the veth of the README's private network namespace; the test
        /// refuses to run outside it, where discovery would broadcast on a real network.
        /// </summary>
        private static UnicastIPAddressInformation Lan0()
        {
            var lan0 = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n => n.Name == "lan0")
                       ?? throw new InvalidOperationException("Run the tests in the README's network namespace (no lan0 here).");
            return lan0.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        private static byte[] Announcement(string id) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            type = "remotedesk_announce",
            id,
            hostname = "PC-RECEPCAO",
            company_key = "EMP-9999-0000",
            direct_port = 21118
        }));

        [Fact]
        public async Task Announces_this_computer_and_lists_others_until_they_go_quiet()
        {
            var lan0 = Lan0();
            byte[] address = lan0.Address.GetAddressBytes(), mask = lan0.IPv4Mask.GetAddressBytes();
            var broadcast = new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
            AppConfig.SaveCompanyKey("EMP-4321-LAN0");

            using var listener = new UdpClient();
            // ReuseAddress lets this socket bind the discovery port even when another socket on
            // the host already uses it.
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, LanDiscoveryService.DiscoveryPort));
            listener.EnableBroadcast = true;

            var listed = new TaskCompletionSource<List<DiscoveredLanDevice>>();
            var dropped = new TaskCompletionSource<bool>();
            Action<List<DiscoveredLanDevice>> onChanged = devices =>
            {
                if (devices.Any(d => d.Id == "987654321")) listed.TrySetResult(devices);
                else if (listed.Task.IsCompleted) dropped.TrySetResult(true);
            };
            LanDiscoveryService.OnDevicesChanged += onChanged;
            LanDiscoveryService.Start();
            try
            {
                JsonElement announce;
                do
                {
                    // Packets from other senders on the port are skipped until this computer's own
                    // ID appears; each wait gives up after 10 seconds.
                    var packet = await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
                    announce = JsonDocument.Parse(packet.Buffer).RootElement;
                } while (announce.GetProperty("id").GetString() != AppConfig.DeviceId);
                Assert.Equal("remotedesk_announce", announce.GetProperty("type").GetString());
                Assert.Equal("EMP-4321-LAN0", announce.GetProperty("company_key").GetString());

                var target = new IPEndPoint(broadcast, LanDiscoveryService.DiscoveryPort);
                // Sent so that Assert.Single below also proves an announcement with this
                // computer's own ID is not listed.
                await listener.SendAsync(Announcement(AppConfig.DeviceId), target);
                await listener.SendAsync(Announcement("987654321"), target);

                var devices = await listed.Within();
                var device = Assert.Single(devices);
                // The listed IP is lan0's own address, because the test sent the packet from this
                // host over lan0.
                Assert.Equal(("987654321", "PC-RECEPCAO", lan0.Address.ToString()), (device.Id, device.Hostname, device.IpAddress));

                // Nothing more is announced for that ID, so it must drop out of the list on its
                // own.
                Assert.True(await dropped.Within(30));
                Assert.Empty(LanDiscoveryService.DiscoveredDevices);
            }
            finally
            {
                LanDiscoveryService.Stop();
                LanDiscoveryService.OnDevicesChanged -= onChanged;
            }
        }
    }
}
