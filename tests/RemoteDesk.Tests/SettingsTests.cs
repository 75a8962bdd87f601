/*
 * Tests settings persistence, plus the server addresses, company key and device ID taken from the
 * app data folder. The tests change the shared Current object and the files themselves, so each
 * test first sets up the state it relies on. It either deletes a file or sets ServerUrl before
 * reading what is derived from it.
 */
using System.IO;
using RemoteDesk.Core.Config;
using Xunit;

namespace RemoteDesk.Tests
{
    public class SettingsTests
    {
        private static string InAppData(string file) => Path.Combine(AppConfig.AppDataDir, file);

        [Fact]
        public void What_Save_writes_is_what_the_next_start_reads()
        {
            var current = ClientSettingsService.Current;
            current.EncryptionMode = EncryptionMode.TurboLan;
            current.FpsTarget = 30;
            current.ServerUrl = "http://127.0.0.1:3000";
            current.StartMinimized = true;
            current.HiddenDeviceIds.Add("111222333");

            ClientSettingsService.Save();
            // Load reads the file again instead of returning Current, so this round trip really
            // passes through the JSON that Save wrote.
            var next = ClientSettingsService.Load();

            Assert.Equal(EncryptionMode.TurboLan, next.EncryptionMode);
            Assert.Equal(30, next.FpsTarget);
            Assert.Equal("http://127.0.0.1:3000", next.ServerUrl);
            Assert.True(next.StartMinimized);
            Assert.Contains("111222333", next.HiddenDeviceIds);
        }

        [Fact]
        public void Without_a_file_the_defaults_apply()
        {
            File.Delete(InAppData("settings.json"));

            var settings = ClientSettingsService.Load();

            Assert.Equal(60, settings.FpsTarget);
            Assert.Equal("1920x1080", settings.VirtualDisplayResolution);
            Assert.Equal("https://relay.example", settings.ServerUrl);
            Assert.True(settings.LanDiscoveryEnabled);
            Assert.False(settings.StartMinimized);
            Assert.Empty(settings.HiddenDeviceIds);
        }

        [Theory]
        [InlineData("http://127.0.0.1:3000/", "http://127.0.0.1:3000", "ws://127.0.0.1:3000/ws")]
        [InlineData("https://relay.example", "https://relay.example", "wss://relay.example/ws")]
        public void Server_addresses_come_from_the_server_url(string serverUrl, string httpApiUrl, string wsUrl)
        {
            // The addresses are read after this assignment, so they follow the current ServerUrl:
            // a trailing slash is dropped, http or https becomes ws or wss, and /ws is appended.
            ClientSettingsService.Current.ServerUrl = serverUrl;

            Assert.Equal(httpApiUrl, AppConfig.HttpApiUrl);
            Assert.Equal(wsUrl, AppConfig.WsUrl);
        }

        [Fact]
        public void Company_key_is_detected_once_saved()
        {
            File.Delete(InAppData("company_key.txt"));
            Assert.Null(AppConfig.DetectCompanyKey());

            AppConfig.SaveCompanyKey("EMP-1234-ABCD");

            Assert.Equal("EMP-1234-ABCD", AppConfig.DetectCompanyKey());
        }

        [Fact]
        public void Device_id_is_nine_digits_kept_in_the_app_data_folder()
        {
            string id = AppConfig.DeviceId;

            Assert.Matches("^[0-9]{9}$", id);
            // Read twice to show the ID stays the same once created, and the file holds exactly
            // that text.
            Assert.Equal(id, AppConfig.DeviceId);
            Assert.Equal(id, File.ReadAllText(InAppData("device_id.txt")));
        }
    }
}
