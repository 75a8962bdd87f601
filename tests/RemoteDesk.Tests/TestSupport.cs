using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using RemoteDesk.Core.Config;
using RemoteDesk.Stubs;
using Xunit;

// The program's settings and discovery are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDesk.Tests
{
    internal static class TestSupport
    {
        /// <summary>Keeps the program's app-data folder (XDG_CONFIG_HOME here) in a temporary folder.</summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "remotedesk-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in server on 127.0.0.1 and points the program's ServerUrl at it.
        /// </summary>
        public static async Task<WebApplication> StartServerAsync(int port = 0)
        {
            var app = RemoteDeskServer.Create(new[] { "--urls", $"http://127.0.0.1:{port}" });
            await app.StartAsync();
            ClientSettingsService.Current.ServerUrl = app.Urls.First();
            return app;
        }

        public static Task<T> Within<T>(this TaskCompletionSource<T> tcs, int seconds = 10) =>
            tcs.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }
}
