/*
 * Starts the client: LAN discovery first when the settings enable it, then the main window. That
 * window is set as the application's main window and handed to the tray service, and it stays
 * hidden when the settings ask to start minimized. On exit, discovery is stopped.
 */
using System.Windows;
using RemoteDesk.Core.Config;
using RemoteDesk.Core.Network;
using RemoteDesk.Core.Tray;

namespace RemoteDesk
{
    /// <summary>
    /// O ícone da bandeja mantém o programa ativo; só AppTrayService.ExitApplication o encerra.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (ClientSettingsService.LanDiscoveryEnabled)
            {
                LanDiscoveryService.Start();
            }

            var mainWindow = new UI.MainWindow();
            MainWindow = mainWindow;
            AppTrayService.Initialize(mainWindow);

            if (!ClientSettingsService.StartMinimized)
            {
                mainWindow.Show();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs whether or not discovery was started at startup.
            LanDiscoveryService.Stop();
            base.OnExit(e);
        }
    }
}
