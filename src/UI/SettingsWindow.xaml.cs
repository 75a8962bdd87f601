/*
 * Backs a settings window that copies the stored client settings into its controls when the window
 * loads and writes them back to ClientSettingsService.Current when the user saves. The Loaded
 * handler fills the form, the tab radio buttons switch which of the four panels is visible, and
 * the preset and ping buttons act only on the server URL text box. Nothing is stored until Save
 * runs, which mutates the current settings object, applies the startup choice, saves the company
 * key on its own and then persists and closes. Separate buttons clear the device history and
 * launch an external uninstaller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RemoteDesk.Core.Config;

namespace RemoteDesk.UI;

/// <summary>
/// Janela profissional de configurações premium do RemoteDesk RENNORIO Security.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Loading is deferred to the Loaded event so that every named control from the XAML exists
        // before it is filled.
        Loaded += SettingsWindow_Loaded;
    }

    private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadCurrentSettings();
    }

    private void LoadCurrentSettings()
    {
        // 1. Segurança
        var mode = ClientSettingsService.EncryptionMode;
        // Each radio is set from its own comparison, so a stored mode that matches none of the
        // three leaves all of them unchecked.
        RadioEncBanking.IsChecked = mode == EncryptionMode.BankingAes256;
        RadioEncRustDesk.IsChecked = mode == EncryptionMode.RustDeskChaCha20;
        RadioEncTurbo.IsChecked = mode == EncryptionMode.TurboLan;

        ChkRequireFingerprint.IsChecked = ClientSettingsService.RequireFingerprint;
        ChkUnattended.IsChecked = ClientSettingsService.UnattendedEnabled;
        TxtUnattendedPass.Password = ClientSettingsService.UnattendedPassword;

        // 2. Tela
        RadioFps60.IsChecked = ClientSettingsService.FpsTarget == 60;
        // A stored target other than 60 or 30 leaves both radios unchecked, and saving then writes
        // 60, because only a checked 30 radio gives 30.
        RadioFps30.IsChecked = ClientSettingsService.FpsTarget == 30;
        ChkHwAccel.IsChecked = ClientSettingsService.HardwareAcceleration;
        ChkVirtualDisplay.IsChecked = ClientSettingsService.VirtualDisplayEnabled;

        // Configura resoluções virtuais selecionadas
        string targetRes = ClientSettingsService.VirtualDisplayResolution;
        foreach (ComboBoxItem cbi in CmbVirtualResolution.Items)
        {
            // Items are matched by the text of their content, so a stored value such as 1920x1080
            // must be spelled exactly as the item text. If nothing matches, nothing is selected
            // and the stored value is kept on save.
            if (cbi.Content?.ToString() == targetRes)
            {
                cbi.IsSelected = true;
                break;
            }
        }

        // 3. Rede
        TxtServerUrl.Text = ClientSettingsService.ServerUrl;
        ChkLanDiscovery.IsChecked = ClientSettingsService.LanDiscoveryEnabled;

        // 4. Sistema
        ChkStartWindows.IsChecked = StartupService.IsEnabled;
        ChkStartMinimized.IsChecked = ClientSettingsService.StartMinimized;
        // The fixed key is shown only when detection returns null. Saving writes it back as the
        // company key unless the user changes it.
        TxtCompanyKey.Text = AppConfig.DetectCompanyKey() ?? "EMP-0001-95DF";
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still being loaded, before the later panels are
        // assigned, so the handler does nothing until all four exist.
        if (ViewSecurity == null || ViewDisplay == null || ViewNetwork == null || ViewSystem == null) return;

        // All panels are collapsed first, and then only the first checked tab is shown, so exactly
        // one panel is visible whenever a tab is checked.
        ViewSecurity.Visibility = Visibility.Collapsed;
        ViewDisplay.Visibility = Visibility.Collapsed;
        ViewNetwork.Visibility = Visibility.Collapsed;
        ViewSystem.Visibility = Visibility.Collapsed;

        if (TabSecurity.IsChecked == true) ViewSecurity.Visibility = Visibility.Visible;
        else if (TabDisplay.IsChecked == true) ViewDisplay.Visibility = Visibility.Visible;
        else if (TabNetwork.IsChecked == true) ViewNetwork.Visibility = Visibility.Visible;
        else if (TabSystem.IsChecked == true) ViewSystem.Visibility = Visibility.Visible;
    }

    private void BtnPresetCloud_Click(object sender, RoutedEventArgs e)
    {
        // The presets only fill the text box. The URL is kept only if the user saves.
        TxtServerUrl.Text = "https://relay.example";
    }

    private void BtnPresetLocal_Click(object sender, RoutedEventArgs e)
    {
        TxtServerUrl.Text = "http://192.168.3.229:3000";
    }

    private async void BtnTestPing_Click(object sender, RoutedEventArgs e)
    {
        // An empty box falls back to the configured API URL. A trailing slash is trimmed so that
        // appending the path below does not produce a double slash.
        string url = string.IsNullOrWhiteSpace(TxtServerUrl.Text) 
            ? AppConfig.HttpApiUrl 
            : TxtServerUrl.Text.Trim().TrimEnd('/');

        TxtPingFeedback.Text = "Medindo latência com o servidor...";
        TxtPingFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)); // Laranja

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Past the 5 second timeout the request throws, and the catch below reports it as a
            // failure with the time elapsed.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var resp = await http.GetAsync(url + "/api/version");
            // The elapsed time covers the whole request, including connection setup, not just the
            // network round trip.
            sw.Stop();

            if (resp.IsSuccessStatusCode)
            {
                TxtPingFeedback.Text = $"Conexão Ativa! Latência: {sw.ElapsedMilliseconds} ms (HTTP 200 OK)";
                TxtPingFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 230, 118)); // Verde
            }
            else
            {
                // Any response at all counts as reachable, so a status outside 2xx is shown in a
                // separate color and not as a failure.
                TxtPingFeedback.Text = $"Servidor respondeu com código {(int)resp.StatusCode} ({sw.ElapsedMilliseconds} ms)";
                TxtPingFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)); // Ciano
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            TxtPingFeedback.Text = $"Falha ao conectar ({sw.ElapsedMilliseconds} ms): {ex.Message}";
            TxtPingFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)); // Vermelho
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // The shared settings object is edited in place. Fields are stored only by the Save call
        // further down.
        var settings = ClientSettingsService.Current;

        // Segurança
        if (RadioEncBanking.IsChecked == true) settings.EncryptionMode = EncryptionMode.BankingAes256;
        else if (RadioEncRustDesk.IsChecked == true) settings.EncryptionMode = EncryptionMode.RustDeskChaCha20;
        else if (RadioEncTurbo.IsChecked == true) settings.EncryptionMode = EncryptionMode.TurboLan;

        settings.RequireFingerprint = ChkRequireFingerprint.IsChecked == true;
        settings.UnattendedEnabled = ChkUnattended.IsChecked == true;
        settings.UnattendedPassword = TxtUnattendedPass.Password;

        // Tela
        settings.FpsTarget = RadioFps30.IsChecked == true ? 30 : 60;
        settings.HardwareAcceleration = ChkHwAccel.IsChecked == true;
        settings.VirtualDisplayEnabled = ChkVirtualDisplay.IsChecked == true;
        
        if (CmbVirtualResolution.SelectedItem is ComboBoxItem cbi && cbi.Content is not null)
        {
            // The fallback applies only if the content's ToString returns null.
            settings.VirtualDisplayResolution = cbi.Content.ToString() ?? "1920x1080";
        }

        // Rede
        string cleanUrl = TxtServerUrl.Text.Trim();
        // A blank box keeps the previously stored URL instead of clearing it.
        if (!string.IsNullOrEmpty(cleanUrl)) settings.ServerUrl = cleanUrl;
        settings.LanDiscoveryEnabled = ChkLanDiscovery.IsChecked == true;

        // Sistema
        settings.StartWithWindows = ChkStartWindows.IsChecked == true;
        settings.StartMinimized = ChkStartMinimized.IsChecked == true;

        // The startup registration is applied right away, separately from the persisted flag.
        StartupService.SetEnabled(settings.StartWithWindows);

        // Persiste Company Key separadamente
        string cleanKey = TxtCompanyKey.Text.Trim().ToUpper();
        // The key is trimmed and upper-cased, and a blank entry leaves the stored key untouched.
        if (!string.IsNullOrEmpty(cleanKey))
        {
            AppConfig.SaveCompanyKey(cleanKey);
        }

        ClientSettingsService.Save();
        ModernMessageBox.Show(this, "Configurações salvas com sucesso!", "RemoteDesk RENNORIO", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        var res = ModernMessageBox.Show(this, "Deseja realmente limpar todo o histórico de máquinas e sessões recentes deste computador?", "Limpar Histórico", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res == MessageBoxResult.Yes)
        {
            // Only the hidden-device list is emptied before it is persisted.
            ClientSettingsService.Current.HiddenDeviceIds.Clear();
            ClientSettingsService.Save();
            ModernMessageBox.Show(this, "Histórico de conexões limpo com sucesso!", "Histórico Limpo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        var res = ModernMessageBox.Show(this, "Tem certeza de que deseja desinstalar completamente o RemoteDesk deste computador?", "Confirmar Desinstalação", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res == MessageBoxResult.Yes)
        {
            string sysUninstaller = System.IO.Path.Combine(AppConfig.SystemInstallDir, "unins000.exe");
            if (System.IO.File.Exists(sysUninstaller))
            {
                // The uninstaller is started through the shell, and this app shuts down so that
                // its files are not held open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = sysUninstaller, UseShellExecute = true });
                Application.Current.Shutdown();
            }
            else
            {
                // If no uninstaller is found, the app keeps running and the expected path is shown
                // to the user.
                ModernMessageBox.Show(this, "Desinstalador oficial não localizado em " + sysUninstaller, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
