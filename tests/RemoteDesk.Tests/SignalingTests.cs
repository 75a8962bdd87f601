/*
 * Runs SignalingClient instances against a test server on a local port and checks what arrives
 * where. It covers actions and binary frames crossing a paired session, error replies, and the
 * client's connection state through repeated, failed and restored connections. Each event under
 * test completes a TaskCompletionSource from its handler, and the test awaits that task. Handlers
 * are attached before the actions that trigger them, and AutoReconnect is off in every test but
 * the reconnection one.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RemoteDesk.Core.Signaling;
using Xunit;

namespace RemoteDesk.Tests
{
    public class SignalingTests
    {
        private const string ComputerId = "123456789";

        [Fact]
        public async Task Session_carries_actions_and_frames_between_technician_and_computer_until_it_ends()
        {
            await using var server = await TestSupport.StartServerAsync();
            using var computer = new SignalingClient { AutoReconnect = false };
            using var technician = new SignalingClient { AutoReconnect = false };

            var accepted = new TaskCompletionSource<string>();
            var chat = new TaskCompletionSource<ChatMessagePayload>();
            var mouse = new TaskCompletionSource<MouseEventPayload>();
            var frame = new TaskCompletionSource<byte[]>();
            var ended = new TaskCompletionSource<bool>();
            // The acceptance payload's session_id is the requested computer's ID, which the assert
            // below compares.
            technician.OnSessionAccepted += p => accepted.TrySetResult(p.GetProperty("session_id").GetString()!);
            computer.OnChatReceived += c => chat.TrySetResult(c);
            computer.OnMouseMoveReceived += m => mouse.TrySetResult(m);
            technician.OnScreenFrameReceived += f => frame.TrySetResult(f);
            technician.OnSessionEnd += () => ended.TrySetResult(true);

            await computer.ConnectAsync();
            await computer.SendActionAsync("register", new { device_id = ComputerId });
            // The relay answers each connection in order, so this error means it has the registration.
            var registered = new TaskCompletionSource<string>();
            computer.OnErrorMessage += m => registered.TrySetResult(m);
            // An ID that nothing registers, used only to get an error reply back.
            await computer.SendActionAsync("sessionRequest", new { target_id = "000000000" });
            await registered.Within();
            // The technician connects only after the registration is confirmed; before that, its
            // request could be refused.
            await technician.ConnectAsync();
            await technician.SendActionAsync("sessionRequest", new { target_id = ComputerId });
            Assert.Equal(ComputerId, await accepted.Within());

            await technician.SendActionAsync("chatMsg", new ChatMessagePayload { Sender = "Técnico", Text = "Olá", Timestamp = 1700000000123 });
            var received = await chat.Within();
            // The timestamp is compared as a long because the value is beyond the int range.
            Assert.Equal(("Técnico", "Olá", 1700000000123L), (received.Sender, received.Text, received.Timestamp));

            await technician.SendActionAsync("mouseMove", new MouseEventPayload { X = 0.25, Y = 0.75 });
            var move = await mouse.Within();
            Assert.Equal((0.25, 0.75), (move.X, move.Y));

            // Larger than the client's 64 KiB receive buffer, so it arrives in several parts.
            byte[] jpeg = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
            await computer.SendBinaryFrameAsync(jpeg);
            // Compares every byte, so the order in which the parts are joined is checked too.
            Assert.Equal(jpeg, await frame.Within());

            // Disconnecting the computer must reach the technician as a session end.
            computer.Disconnect();
            Assert.True(await ended.Within());
        }

        [Fact]
        public async Task Request_for_an_unknown_computer_gives_an_error()
        {
            await using var server = await TestSupport.StartServerAsync();
            using var technician = new SignalingClient { AutoReconnect = false };
            var error = new TaskCompletionSource<string>();
            technician.OnErrorMessage += m => error.TrySetResult(m);

            await technician.ConnectAsync();
            await technician.SendActionAsync("sessionRequest", new { target_id = "999999999" });

            Assert.Contains("999999999", await error.Within());
        }

        [Fact]
        public async Task Connecting_again_keeps_the_new_connection()
        {
            await using var server = await TestSupport.StartServerAsync();
            using var client = new SignalingClient { AutoReconnect = false };

            await client.ConnectAsync();
            await client.ConnectAsync();
            // Gives the replaced first connection time to close, so a late close from it would
            // show up in IsConnected.
            await Task.Delay(500);

            Assert.True(client.IsConnected);
        }

        [Fact]
        public async Task Failed_secure_connect_throws_and_reports_disconnected()
        {
            using var client = new SignalingClient { AutoReconnect = false };
            bool disconnected = false;
            client.OnDisconnected += () => disconnected = true;

            // No server listens on a free port, so the secure connect fails; the test checks both
            // the thrown exception and the OnDisconnected event.
            await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync($"wss://127.0.0.1:{TestSupport.FreePort()}/ws"));

            Assert.True(disconnected);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public async Task Client_reconnects_by_itself_when_the_server_comes_back()
        {
            int port = TestSupport.FreePort();
            // The same port is reused, so the restarted server is at the address the client
            // already uses.
            var server = await TestSupport.StartServerAsync(port);
            using var client = new SignalingClient();
            var reconnected = new TaskCompletionSource<bool>();
            int connects = 0;
            client.OnConnected += () =>
            {
                // The first OnConnected comes from ConnectAsync; a second can only come from an
                // automatic reconnect.
                if (++connects == 2) reconnected.TrySetResult(true);
            };

            await client.ConnectAsync();
            // AutoReconnect is left at its default here, and the test relies on the client
            // reconnecting after this.
            await server.DisposeAsync();
            server = await TestSupport.StartServerAsync(port);
            try
            {
                Assert.True(await reconnected.Within(15));
                Assert.True(client.IsConnected);
            }
            finally
            {
                client.Dispose();
                await server.DisposeAsync();
            }
        }
    }
}
