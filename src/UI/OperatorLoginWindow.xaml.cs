/*
 * Collects a technician's username and password, checks them through TechnicianAuthService, and
 * reports the outcome to the opener through DialogResult. Focus handling starts on the username
 * field, forwards border clicks to the field inside, and recolours the border while its field has
 * focus. Enter and the login button share one handler, which blocks repeat submissions while a
 * request is pending.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RemoteDesk.Core.Auth;

namespace RemoteDesk.UI
{
    public partial class OperatorLoginWindow : Window
    {
        public OperatorLoginWindow()
        {
            InitializeComponent();
            
            // Focus the username input once the window has loaded
            this.Loaded += (s, e) =>
            {
                // Queued at Input priority so focus is set after the Loaded handler finishes
                // rather than inside it.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TxtUsername.Focus();
                    Keyboard.Focus(TxtUsername);
                }));
            };
        }

        /// <summary>
        /// A click anywhere on the border moves keyboard focus to the field it wraps.
        /// </summary>
        private void BorderUsername_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TxtUsername.Focus();
            Keyboard.Focus(TxtUsername);
        }

        private void BorderPassword_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TxtPassword.Focus();
            Keyboard.Focus(TxtPassword);
        }

        private void TxtUsername_GotFocus(object sender, RoutedEventArgs e)
        {
            // The null check covers a focus event raised before the named border has been
            // assigned.
            if (BorderUsername != null)
                BorderUsername.BorderBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
        }

        private void TxtUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            if (BorderUsername != null)
                BorderUsername.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55));
        }

        private void TxtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            if (BorderPassword != null)
                BorderPassword.BorderBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
        }

        private void TxtPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            if (BorderPassword != null)
                BorderPassword.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55));
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter in either field goes through the same validation path as clicking the
                // button, and like a click does nothing while a login is pending; marking it
                // handled prevents further Enter processing.
                if (BtnLogin.IsEnabled) BtnLogin_Click(sender, e);
            }
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Both values are trimmed, so leading or trailing spaces in the password are not sent,
            // and a field that is empty or all spaces stops here without calling the service.
            string user = TxtUsername.Text.Trim();
            string pass = TxtPassword.Password.Trim();

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                ShowError("Por favor, preencha o usuário e a senha.");
                return;
            }

            // Disabling the button also blocks Enter, since Input_KeyDown checks IsEnabled.
            BtnLogin.IsEnabled = false;
            BtnLogin.Content = "⏳ Autenticando...";
            BannerError.Visibility = Visibility.Collapsed;

            try
            {
                var result = await TechnicianAuthService.LoginAsync(user, pass, true);
                if (result.Success && result.Tecnico != null)
                {
                    // Reached only when the service reports success and returns a technician.
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(result.Error ?? "Usuário ou senha incorretos.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the call show in the banner instead of escaping the async void
                // handler.
                ShowError("Erro de conexão: " + ex.Message);
            }
            finally
            {
                // Runs on every path, restoring the button after success, failure or exception.
                BtnLogin.IsEnabled = true;
                BtnLogin.Content = "🚀 Entrar no Console Técnico";
            }
        }

        private void ShowError(string msg)
        {
            TxtError.Text = msg;
            BannerError.Visibility = Visibility.Visible;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
