/*
 * Shows a custom modal message dialog in place of the standard WPF message box and returns which
 * button the user chose. Both static Show overloads go through one path. That path moves onto the
 * application's UI thread, picks an owner window, fills in the title, message, icon tint and
 * glyph, and then replaces the button panel with buttons built for the requested MessageBoxButton
 * layout. Each generated button writes its MessageBoxResult into Result and closes the dialog,
 * while the close button writes Cancel. Show reads Result once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RemoteDesk.UI
{
    public partial class ModernMessageBox : Window
    {
        /// <summary>
        /// Stays None unless a generated button or the close button sets it, so closing the window
        /// any other way reports None to the caller.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public ModernMessageBox()
        {
            InitializeComponent();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close button counts as Cancel, even for an OK-only or Yes/No layout.
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// Shortcut for an informational, OK-only dialog with no explicit owner.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "RemoteDesk RENNORIO")
        {
            return Show(null, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static MessageBoxResult Show(Window? owner, string message, string title = "RemoteDesk RENNORIO",
                                            MessageBoxButton button = MessageBoxButton.OK,
                                            MessageBoxImage icon = MessageBoxImage.Information)
        {
            // Set by the local function below. Dispatcher.Invoke blocks until its delegate
            // returns, and ShowDialog blocks until the dialog closes, so on either path the value
            // is final before it is returned.
            MessageBoxResult finalResult = MessageBoxResult.None;

            // Garantir que o Window seja criado na Main UI Thread
            if (Application.Current.Dispatcher.CheckAccess())
            {
                ShowInternal();
            }
            else
            {
                // WPF windows must be created on the dispatcher's thread, so a caller on another
                // thread waits here until the user dismisses the dialog.
                Application.Current.Dispatcher.Invoke(ShowInternal);
            }

            void ShowInternal()
            {
                // The owner is the given window if it is visible, otherwise the application's main
                // window if that is visible, otherwise none.
                var dialog = new ModernMessageBox();

                // Define proprietário
                if (owner != null && owner.IsVisible)
                    dialog.Owner = owner;
                else if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                    dialog.Owner = Application.Current.MainWindow;

                // A null, empty or whitespace-only title falls back to fixed text rather than
                // leaving the header blank.
                dialog.TxtDialogTitle.Text = string.IsNullOrWhiteSpace(title) ? "RemoteDesk — RENNORIO Tecnologia" : title;
                dialog.TxtMessage.Text = message;

                // Ícone e Cores
                switch (icon)
                {
                    // Hand and Stop share Error's enum value and Exclamation shares Warning's, so
                    // they land in these cases, while Information, Asterisk and None fall to the
                    // default.
                    case MessageBoxImage.Error:
                        // The 0x33 alpha makes each tint a translucent wash behind the glyph.
                        dialog.BorderIcon.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xEF, 0x44, 0x44)); // Vermelho
                        dialog.TxtIcon.Text = "⛔";
                        break;
                    case MessageBoxImage.Warning:
                        dialog.BorderIcon.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xF5, 0x9E, 0x0B)); // Laranja
                        dialog.TxtIcon.Text = "⚠️";
                        break;
                    case MessageBoxImage.Question:
                        dialog.BorderIcon.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x38, 0xBD, 0xF8)); // Azul claro
                        dialog.TxtIcon.Text = "❓";
                        break;
                    default:
                        dialog.BorderIcon.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x1D, 0x4E, 0xD8)); // Azul
                        dialog.TxtIcon.Text = "ℹ️";
                        break;
                }

                // Botões
                dialog.PanelButtons.Children.Clear();

                // The panel is emptied first so only the generated buttons appear, and in every
                // layout the primary button is added last.
                if (button == MessageBoxButton.OK)
                {
                    dialog.PanelButtons.Children.Add(CreateBtn("OK, Entendido", true, MessageBoxResult.OK));
                }
                else if (button == MessageBoxButton.OKCancel)
                {
                    dialog.PanelButtons.Children.Add(CreateBtn("Cancelar", false, MessageBoxResult.Cancel));
                    dialog.PanelButtons.Children.Add(CreateBtn("Confirmar", true, MessageBoxResult.OK));
                }
                else if (button == MessageBoxButton.YesNo)
                {
                    dialog.PanelButtons.Children.Add(CreateBtn("Não", false, MessageBoxResult.No));
                    dialog.PanelButtons.Children.Add(CreateBtn("Sim, Prosseguir", true, MessageBoxResult.Yes));
                }
                else if (button == MessageBoxButton.YesNoCancel)
                {
                    dialog.PanelButtons.Children.Add(CreateBtn("Cancelar", false, MessageBoxResult.Cancel));
                    dialog.PanelButtons.Children.Add(CreateBtn("Não", false, MessageBoxResult.No));
                    dialog.PanelButtons.Children.Add(CreateBtn("Sim", true, MessageBoxResult.Yes));
                }

                // Blocks until the dialog closes, after which Result holds the choice.
                dialog.ShowDialog();
                finalResult = dialog.Result;

                // Each button captures the dialog and its own result value, so a click stores that
                // value in Result before closing.
                Button CreateBtn(string text, bool isPrimary, MessageBoxResult res)
                {
                    var btn = new Button
                    {
                        Content = text,
                        FontSize = 12.5,
                        FontWeight = FontWeights.Bold,
                        Padding = new Thickness(16, 8, 16, 8),
                        Margin = new Thickness(6, 0, 0, 0),
                        Cursor = Cursors.Hand,
                        BorderThickness = new Thickness(0),
                        Foreground = new SolidColorBrush(Colors.White)
                    };

                    if (isPrimary)
                    {
                        btn.Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8));
                    }
                    else
                    {
                        // Secondary buttons get a muted background and text colour instead of the
                        // white-on-accent primary look.
                        btn.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B));
                        btn.Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
                    }

                    btn.Click += (s, ev) =>
                    {
                        dialog.Result = res;
                        dialog.Close();
                    };

                    return btn;
                }
            }

            return finalResult;
        }
    }
}
