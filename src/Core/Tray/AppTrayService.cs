/*
 * Runs one Windows Forms tray icon for a WPF application and the menu behind it. Initialize
 * creates the icon once, picks its image, builds the context menu and sends left clicks and double
 * clicks to RestoreWindow. The static _currentWindow is the window that restore, client mode and
 * the settings dialog act on; Initialize, SetActiveWindow and OpenClientMode all replace it. Menu
 * handlers fire from WinForms events and pass window work to the WPF dispatcher. ShowNotification
 * does nothing until Initialize has made the icon visible, and ExitApplication removes the icon,
 * raises the explicit-exit flag and shuts the application down.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using RemoteDesk.Core.Config;

namespace RemoteDesk.Core.Tray
{
    public static class AppTrayService
    {
        /// <summary>
        /// Null until Initialize creates it and again after ExitApplication; a non-null value makes
        /// Initialize skip all setup.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon? _notifyIcon;
        private static System.Windows.Forms.ContextMenuStrip? _contextMenu;
        /// <summary>
        /// Target of RestoreWindow and owner of the settings dialog; when it is null, RestoreWindow
        /// falls back to Application.MainWindow.
        /// </summary>
        private static Window? _currentWindow;
        private static bool _isExplicitExit = false;

        /// <summary>
        /// Becomes true only inside ExitApplication and is never reset, so it separates a quit from
        /// the menu from an ordinary window close.
        /// </summary>
        public static bool IsExplicitExit => _isExplicitExit;

        /// <summary>
        /// Inicializa o ícone do System Tray do Windows e configura o menu suspenso nativo.
        /// </summary>
        public static void Initialize(Window mainWindow)
        {
            if (_notifyIcon != null) // Impede criar duplicidades de ícone no relógio
            {
                _currentWindow = mainWindow;
                return;
            }

            _currentWindow = mainWindow;

            // Any failure during setup is written to the console and not rethrown, so the
            // application keeps running without a working tray icon.
            try
            {
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                
                // Carrega o ícone do aplicativo (arquivo .ico, ícone do executável ou ícone padrão)
                System.Drawing.Icon? loadedIcon = null;
                // The image is looked up in three steps: app_icon.ico beside the executable, then
                // the icon tied to the running executable, then the stock application icon. Each
                // failure is swallowed and passes on to the next step.
                string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    try { loadedIcon = new System.Drawing.Icon(iconPath); } catch { }
                }
                
                if (loadedIcon == null)
                {
                    try
                    {
                        string? exePath = Environment.ProcessPath;
                        if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                        {
                            loadedIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                        }
                    }
                    catch { }
                }

                if (loadedIcon == null)
                {
                    loadedIcon = System.Drawing.SystemIcons.Application;
                }

                _notifyIcon.Icon = loadedIcon;
                _notifyIcon.Text = "RemoteDesk — RENNORIO Tecnologia";
                // Visible must be true for ShowNotification to show balloons.
                _notifyIcon.Visible = true;

                BuildContextMenu();

                // Interações do ícone no relógio (Clique esquerdo ou duplo clique)
                _notifyIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        RestoreWindow();
                    }
                };

                _notifyIcon.DoubleClick += (s, e) =>
                {
                    RestoreWindow();
                };
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[AppTrayService] Erro ao inicializar System Tray: {ex.Message}");
            }
        }

        private static void BuildContextMenu()
        {
            if (_notifyIcon == null) return;

            _contextMenu = new System.Windows.Forms.ContextMenuStrip();
            _contextMenu.Font = new System.Drawing.Font("Segoe UI", 9);

            // Disabled, so it serves as a header that cannot be clicked.
            var titleLabel = new System.Windows.Forms.ToolStripMenuItem("RemoteDesk RENNORIO • Online")
            {
                Enabled = false,
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };
            _contextMenu.Items.Add(titleLabel);
            _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var showItem = new System.Windows.Forms.ToolStripMenuItem("💻 Abrir RemoteDesk", null, (s, e) => RestoreWindow())
            {
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };
            _contextMenu.Items.Add(showItem);

            var clientModeItem = new System.Windows.Forms.ToolStripMenuItem("🎧 Modo Cliente (SOS)", null, (s, e) => 
            {
                // The WinForms click handler passes window creation to the WPF dispatcher so the
                // window is built on the WPF UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => OpenClientMode());
            });
            _contextMenu.Items.Add(clientModeItem);

            var copyItem = new System.Windows.Forms.ToolStripMenuItem("📋 Copiar Meu ID", null, (s, e) => 
            {
                try
                {
                    // Any failure, such as a clipboard that cannot be opened, is swallowed and the
                    // confirmation balloon is skipped.
                    string id = RemoteDesk.Core.Config.AppConfig.DeviceId;
                    System.Windows.Clipboard.SetText(id);
                    ShowNotification("RemoteDesk", $"ID {id} copiado para a área de transferência!", System.Windows.Forms.ToolTipIcon.Info);
                }
                catch { }
            });
            _contextMenu.Items.Add(copyItem);

            _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var settingsItem = new System.Windows.Forms.ToolStripMenuItem("⚙️ Configurações & Ajustes", null, (s, e) => 
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var settingsWin = new RemoteDesk.UI.SettingsWindow();
                    // The tray window becomes the owner only while it is visible; when the app
                    // sits hidden in the tray, the dialog opens without an owner. ShowDialog
                    // blocks this handler until the dialog closes.
                    if (_currentWindow != null && _currentWindow.IsVisible)
                    {
                        settingsWin.Owner = _currentWindow;
                    }
                    settingsWin.ShowDialog();
                });
            });
            _contextMenu.Items.Add(settingsItem);

            _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var exitItem = new System.Windows.Forms.ToolStripMenuItem("🚪 Sair do RemoteDesk", null, (s, e) => ExitApplication());
            _contextMenu.Items.Add(exitItem);

            _notifyIcon.ContextMenuStrip = _contextMenu;
        }

        public static void SetActiveWindow(Window window)
        {
            _currentWindow = window;
        }

        /// <summary>
        /// Can be called from any thread because the work runs through Dispatcher.Invoke. It
        /// prefers _currentWindow and otherwise uses Application.MainWindow; with neither present
        /// it does nothing.
        /// </summary>
        public static void RestoreWindow()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (_currentWindow != null)
                {
                    if (!_currentWindow.IsVisible)
                    {
                        _currentWindow.Show();
                    }

                    if (_currentWindow.WindowState == WindowState.Minimized)
                    {
                        _currentWindow.WindowState = WindowState.Normal;
                    }

                    _currentWindow.Activate();
                    _currentWindow.Focus();
                }
                else if (System.Windows.Application.Current.MainWindow != null)
                {
                    if (!System.Windows.Application.Current.MainWindow.IsVisible)
                    {
                        System.Windows.Application.Current.MainWindow.Show();
                    }
                    if (System.Windows.Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
                    }
                    System.Windows.Application.Current.MainWindow.Activate();
                    System.Windows.Application.Current.MainWindow.Focus();
                }
            });
        }

        public static void MinimizeToTray(Window window)
        {
            // Hides rather than closes, so the same window object stays alive for RestoreWindow;
            // the balloon appears only if the icon was initialized.
            window.Hide();
            ShowNotification("RemoteDesk continua ativo", "O RemoteDesk está em segundo plano ao lado do relógio para receber conexões.", System.Windows.Forms.ToolTipIcon.Info);
        }

        private static void OpenClientMode()
        {
            // Already in client mode: the existing support window is brought forward instead of a
            // second one being opened.
            if (_currentWindow is RemoteDesk.UI.QuickSupportWindow)
            {
                RestoreWindow();
                return;
            }

            var clientWin = new RemoteDesk.UI.QuickSupportWindow();
            // The previous window is only hidden, not closed. The new window also becomes
            // Application.MainWindow so that the application's main-window references point at the
            // support window.
            _currentWindow?.Hide();
            _currentWindow = clientWin;
            System.Windows.Application.Current.MainWindow = clientWin;
            clientWin.Show();
        }

        public static void ShowNotification(string title, string message, System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info)
        {
            try
            {
                if (_notifyIcon != null && _notifyIcon.Visible)
                {
                    // The balloon is asked to stay for 3000 ms; any exception is swallowed so a
                    // notification can never stop the caller.
                    _notifyIcon.ShowBalloonTip(3000, title, message, icon);
                }
            }
            catch { }
        }

        public static void ExitApplication()
        {
            // Set before the icon is removed and shutdown begins, so any code reading
            // IsExplicitExit during shutdown sees true.
            _isExplicitExit = true;
            try
            {
                if (_notifyIcon != null)
                {
                    // Hidden before disposal so the icon leaves the notification area at once. The
                    // field is then nulled, so ShowNotification turns into a no-op and a later
                    // Initialize would build a new icon.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            }
            catch { }

            // Shutdown goes through the dispatcher because this method is also reached from the
            // WinForms menu handler.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.Shutdown();
            });
        }
    }
}
