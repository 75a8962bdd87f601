/*
 * Starts a remote session from an ID that was typed or picked from the LAN list. The technician
 * logs in once per run, then a new signaling client connects and sends a session request. That
 * client's events drive the rest: a waiting message goes to the status line, an error is shown and
 * disposes the client, and acceptance opens a viewer window given that client. Closing the window
 * hides it to the tray unless an explicit exit is under way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RemoteDesk.Core.Network;
using RemoteDesk.Core.Signaling;
using RemoteDesk.Core.Tray;

namespace RemoteDesk.UI;

/// <summary>
/// Janela inicial: conecta a um computador remoto pelo ID e lista os dispositivos da rede local.
/// </summary>
public partial class MainWindow : Window
{
    // O login do técnico é pedido só na primeira conexão de cada execução.
    private bool _operatorLoggedIn;

    public MainWindow()
    {
        InitializeComponent();
        // Shows the current list at once; later lists replace the source as a whole through
        // HandleDevicesChanged.
        ListLanDevices.ItemsSource = LanDiscoveryService.DiscoveredDevices;
        LanDiscoveryService.OnDevicesChanged += HandleDevicesChanged;
    }

    private void HandleDevicesChanged(List<DiscoveredLanDevice> devices)
    {
        this.Dispatcher.Invoke(() => ListLanDevices.ItemsSource = devices);
    }

    private void ListLanDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListLanDevices.SelectedItem is DiscoveredLanDevice device)
        {
            TxtRemoteId.Text = device.Id;
        }
    }

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        // E.g. "123 456 789" becomes "123456789", so an ID can be typed with its display spacing.
        string id = TxtRemoteId.Text.Replace(" ", "").Trim();
        if (string.IsNullOrEmpty(id))
        {
            ModernMessageBox.Show(this, "Informe o ID do computador remoto.", "RemoteDesk", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!_operatorLoggedIn)
        {
            var login = new OperatorLoginWindow { Owner = this };
            if (login.ShowDialog() != true) return;
            // Set only when the dialog returns true; cancelling leaves it false, so the next click
            // asks for the login again.
            _operatorLoggedIn = true;
        }

        // A new client on each click, with its handlers attached before the request is sent so
        // that no reply is missed.
        var client = new SignalingClient();
        client.OnSessionWaitingApproval += msg => this.Dispatcher.Invoke(() => TxtStatus.Text = msg);
        client.OnErrorMessage += msg => this.Dispatcher.Invoke(() =>
        {
            ModernMessageBox.Show(this, msg, "RemoteDesk", MessageBoxButton.OK, MessageBoxImage.Error);
            client.Dispose();
        });
        client.OnSessionAccepted += _ => this.Dispatcher.Invoke(() =>
        {
            TxtStatus.Text = "";
            new RemoteSessionViewerWindow(client, id).Show();
        });

        try
        {
            await client.ConnectAsync();
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(this, ex.Message, "Falha na Conexão", MessageBoxButton.OK, MessageBoxImage.Error);
            client.Dispose();
            return;
        }

        // Reached only after a successful connect; the answer arrives through the handlers above.
        await client.SendActionAsync("sessionRequest", new { target_id = id });
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Fechar a janela só a esconde na bandeja, a menos que o usuário tenha escolhido Sair.
        if (AppTrayService.IsExplicitExit) return;
        e.Cancel = true;
        AppTrayService.MinimizeToTray(this);
    }
}
