using System.ComponentModel;
using System.Windows;
using RemoteDesk.Core.Config;
using RemoteDesk.Core.Network;
using RemoteDesk.Core.Tray;

namespace RemoteDesk.UI;

/// <summary>
/// Modo Cliente (SOS): mostra o ID deste computador para o usuário ditar ao técnico.
/// </summary>
public partial class QuickSupportWindow : Window
{
    public QuickSupportWindow()
    {
        InitializeComponent();
        TxtDeviceId.Text = new DiscoveredLanDevice { Id = AppConfig.DeviceId }.DisplayId;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (AppTrayService.IsExplicitExit) return;
        e.Cancel = true;
        AppTrayService.MinimizeToTray(this);
    }
}
