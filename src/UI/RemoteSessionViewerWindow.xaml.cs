/*
 * Shows a remote machine's screen stream in a WPF window and forwards local mouse, keyboard,
 * clipboard and chat to it through a SignalingClient. Incoming JPEG frames pass through a
 * single-slot buffer: HandleScreenFrame swaps in the newest frame and queues a RenderLatestFrame
 * only when none is pending, and that method decodes the frame and queues itself again if a newer
 * frame arrived meanwhile. A three-second watchdog re-requests a keyframe until the first frame is
 * counted, making the status text more specific and sending one unlock request on its second tick.
 * An 800 ms timer pushes changed local clipboard text, and it shares _lastLocalClipboard with the
 * incoming clipboard handler so received text is not sent back. Closing the window by any path
 * stops both timers and disconnects and disposes the client.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using RemoteDesk.Core.Signaling;
using static RemoteDesk.UI.ModernMessageBox;

namespace RemoteDesk.UI;

public partial class RemoteSessionViewerWindow : Window
{
    /// <summary>
    /// Carries every outgoing action and raises the frame, chat, clipboard and session-end events;
    /// the Closed handler disconnects and disposes it, so its use ends with this window.
    /// </summary>
    private readonly SignalingClient _signaling;
    /// <summary>
    /// Used only for the title text and handed to the file transfer window.
    /// </summary>
    private readonly string _targetSessionId;
    /// <summary>
    /// Flipped by BtnFullscreen_Click and selects which window style and state pair gets applied.
    /// </summary>
    private bool _isFullscreen = false;
    /// <summary>
    /// When true the image uses Stretch.None, and GetNormalizedCoordinates then maps clicks by the
    /// plain control size instead of the letterbox math.
    /// </summary>
    private bool _isOriginalSize = false;

    // Monitoramento secundário e estados de controle
    private bool _autoClipboardSync = true;
    /// <summary>
    /// Holds the last clipboard text sent or received. Both directions compare against it, so the
    /// same local text goes out once and text that came from the remote is not echoed back by the
    /// timer.
    /// </summary>
    private string _lastLocalClipboard = "";
    /// <summary>
    /// Local record of the last blockInput value sent. It picks the menu label and the next
    /// BoolParam; it starts false, so the first click sends true.
    /// </summary>
    private bool _clientInputBlocked = false;
    /// <summary>
    /// Created by InitClipboardSync, which the constructor always calls.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _clipboardTimer;
    /// <summary>
    /// Stopped on the first tick that sees a frame, when the loading overlay is hidden, or when the
    /// window closes.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _initialFrameWatchdog;
    /// <summary>
    /// Incremented with Interlocked from the frame event; the watchdog only checks whether it is
    /// above zero.
    /// </summary>
    private int _totalFramesReceived = 0;
    
    // Buffer do quadro mais recente & rastreador de quadros (Pipelined)
    private byte[]? _latestFrameBytes;
    /// <summary>
    /// Set from 0 to 1 with CompareExchange, so at most one RenderLatestFrame is queued at any
    /// moment; the finally block of that method sets it back to 0.
    /// </summary>
    private int _isRenderPending = 0; // 0 = livre, 1 = ocupado
    /// <summary>
    /// Counts successful decodes since _lastFpsTick and is reset each time the FPS label is
    /// refreshed.
    /// </summary>
    private int _renderedFrameCount = 0;
    /// <summary>
    /// TickCount64 milliseconds of the last FPS label refresh.
    /// </summary>
    private long _lastFpsTick = Environment.TickCount64;

    /// <summary>
    /// All event handlers are attached before the first keyframe request goes out, so a frame that
    /// comes back quickly already has a handler.
    /// </summary>
    public RemoteSessionViewerWindow(SignalingClient signaling, string targetSessionId)
    {
        InitializeComponent();
        _signaling = signaling;
        _targetSessionId = targetSessionId;

        TxtRemoteTitle.Text = "Conectado a " + _targetSessionId;
        // HandleScreenFrame touches no UI element itself; it only uses Interlocked and the
        // dispatcher, so it can be raised from any thread.
        _signaling.OnScreenFrameReceived += HandleScreenFrame;
        _signaling.OnSessionEnd += HandleSessionEnd;
        _signaling.OnChatReceived += HandleChatReceived;
        _signaling.OnClipboardReceived += HandleClipboardReceived;
        // Preview events see keys before child controls do, which lets the handlers forward a key
        // and mark it handled before buttons or other controls react to it.
        this.PreviewKeyDown += RemoteSessionViewerWindow_PreviewKeyDown;
        this.PreviewKeyUp += RemoteSessionViewerWindow_PreviewKeyUp;
        this.Closed += RemoteSessionViewerWindow_Closed;

        // Inicia Sincronização Contínua da Área de Transferência Local -> Remoto (a cada 800ms)
        InitClipboardSync();

        // Solicita IDR (Keyframe completo) à máquina remota para renderizar instantaneamente
        _signaling.SendActionAsync("requestKeyframe", new { });

        // Watchdog de recuperação automática em segundo plano (3 segundos)
        _initialFrameWatchdog = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Captured by the tick lambda. With no frames, the 3 s tick sets the first status pair,
        // the 6 s tick sets the second pair, shows the recovery buttons and sends unlockRdp once,
        // and later ticks only repeat the keyframe request.
        int watchdogTickCount = 0;
        _initialFrameWatchdog.Tick += (s, e) =>
        {
            // Any received frame stops the retries, even one that has not been drawn yet.
            if (_totalFramesReceived > 0)
            {
                _initialFrameWatchdog.Stop();
                return;
            }

            watchdogTickCount++;
            // Tenta solicitar vídeo novamente (desperta o client remoto em caso de oscilação)
            _signaling.SendActionAsync("requestKeyframe", new { });

            // Atualiza mensagens de status progressivamente a cada 3 segundos
            if (watchdogTickCount == 1)
            {
                TxtLoadingStatus.Text = "Aguardando sinal de vídeo da máquina remota...";
                TxtLoadingSub.Text = "Solicitando transmissão DirectX ao cliente...";
            }
            else if (watchdogTickCount >= 2)
            {
                TxtLoadingStatus.Text = "Máquina conectada • Sem sinal de vídeo ativo";
                TxtLoadingSub.Text = "A tela pode estar bloqueada por RDP ou sem usuário interativo.";
                PanelRecoveryButtons.Visibility = Visibility.Visible;

                // Na segunda checagem, dispara o desbloqueio RDP automaticamente uma vez
                if (watchdogTickCount == 2)
                {
                    _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "unlockRdp" });
                }
            }
        };
        // The keyframe request already sent above means the first retry comes three seconds later.
        _initialFrameWatchdog.Start();
    }

    /// <summary>
    /// Sends the same keyframe request that the watchdog repeats, but on demand.
    /// </summary>
    private void BtnForceKeyframe_Click(object sender, RoutedEventArgs e)
    {
        _signaling.SendActionAsync("requestKeyframe", new { });
    }

    /// <summary>
    /// Sends the unlock first and then asks for a keyframe, so a restored session has a full frame
    /// to send.
    /// </summary>
    private void BtnForceUnlockRdp_Click(object sender, RoutedEventArgs e)
    {
        _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "unlockRdp" });
        _signaling.SendActionAsync("requestKeyframe", new { }); // Também tenta desbloquear o vídeo da sessão principal
    }

    /// <summary>
    /// Polls instead of listening for clipboard changes. DispatcherTimer runs Tick on the UI
    /// thread, which is where WPF clipboard access has to happen.
    /// </summary>
    private void InitClipboardSync()
    {
        _clipboardTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _clipboardTimer.Tick += (s, e) =>
        {
            // While sync is off, _lastLocalClipboard is not updated, so text copied during the
            // pause is sent on the first tick after sync is turned back on if it differs.
            if (!_autoClipboardSync || !_signaling.IsConnected) return;
            try
            {
                // Clipboard calls can throw when another process holds the clipboard; the empty
                // catch drops that tick and the next tick tries again.
                if (System.Windows.Clipboard.ContainsText())
                {
                    string? localTxt = System.Windows.Clipboard.GetText();
                    // Empty text is never sent, and copying "abc" twice in a row sends it only
                    // once.
                    if (!string.IsNullOrEmpty(localTxt) && localTxt != _lastLocalClipboard)
                    {
                        _lastLocalClipboard = localTxt!;
                        _signaling.SendActionAsync("clipboard", new ClipboardPayload { Text = localTxt });
                    }
                }
            }
            catch { }
        };
        _clipboardTimer.Start();
    }

    /// <summary>
    /// Marshals to the UI thread because both the clipboard and _lastLocalClipboard are used there
    /// by the timer.
    /// </summary>
    private void HandleClipboardReceived(ClipboardPayload cb)
    {
        // Recebido quando o cliente remoto altera o clipboard (ou quando respondemos RequestClipboard)
        this.Dispatcher.Invoke(() =>
        {
            // Ignores empty text and text equal to the last known value, so an echo of what was
            // just sent does not rewrite the local clipboard.
            if (!string.IsNullOrEmpty(cb.Text) && cb.Text != _lastLocalClipboard)
            {
                try
                {
                    // Recorded before SetText so the next timer tick finds the same text and does
                    // not send it back; if SetText throws, the text stays recorded and the timer
                    // skips it as well.
                    _lastLocalClipboard = cb.Text!;
                    System.Windows.Clipboard.SetText(cb.Text!);
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// Runs once per received JPEG and only swaps the buffer; older frames that were not drawn are
    /// simply replaced.
    /// </summary>
    private void HandleScreenFrame(byte[] jpegBytes)
    {
        // Used only by the watchdog, so it counts arrivals and not draws.
        System.Threading.Interlocked.Increment(ref _totalFramesReceived);
        
        // Troca o quadro mais recente instantaneamente em buffer O(1) (drop de quadros antigos, evita efeito slideshow)
        System.Threading.Interlocked.Exchange(ref _latestFrameBytes, jpegBytes);

        // Agenda o renderizador na UI Dispatcher se a UI estiver livre
        if (System.Threading.Interlocked.CompareExchange(ref _isRenderPending, 1, 0) == 0)
        {
            // BeginInvoke returns at once, so the caller does not wait for decoding; Render
            // priority places it with layout and drawing work.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Render,
                RenderLatestFrame);
        }
    }

    /// <summary>
    /// Renderizador de Pipeline: Decodifica o quadro mais recente instantaneamente na UI thread.
    /// Ao concluir, redispara a si mesmo se houver qualquer novo quadro chegado via rede durante a renderização.
    /// </summary>
    private void RenderLatestFrame()
    {
        // The finally block must run on every path so the pending flag is always cleared.
        try
        {
            // Takes and clears the slot in one atomic step; a frame that arrives during decoding
            // lands in the now-empty slot and is picked up by the finally block.
            byte[]? bytesToRender = System.Threading.Interlocked.Exchange(ref _latestFrameBytes, null);
            // A null or empty slot skips the drawing but still clears the flag.
            if (bytesToRender != null && bytesToRender.Length > 0)
            {
                // Oculta o overlay de conexão assim que o primeiro quadro visível chega
                if (LoadingOverlay.Visibility == Visibility.Visible)
                {
                    // Hidden on the first non-empty frame before decoding, so a frame that then
                    // fails to decode still removes the overlay and stops the watchdog.
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    _initialFrameWatchdog?.Stop(); // Desativa o watchdog
                }

                using (var ms = new MemoryStream(bytesToRender))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes the decoder read the whole stream inside EndInit, so disposing
                    // the MemoryStream at the end of the using block leaves the image intact.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    // A frozen bitmap cannot change and can be used from any thread.
                    bitmap.Freeze(); // Congela o bitmap (imutável)

                    RemoteImage.Source = bitmap;
                    // Reached only after a successful decode, so frames that fail are not counted
                    // in the FPS.
                    _renderedFrameCount++;

                    long now = Environment.TickCount64;
                    if (now - _lastFpsTick >= 1000)
                    {
                        // Example: 62 frames over 1040 ms gives 62000 / 1040 = 59 with integer
                        // division. Math.Max prevents division by zero, although this branch
                        // already needs at least 1000 ms.
                        int fps = (int)(_renderedFrameCount * 1000 / Math.Max(1, now - _lastFpsTick));
                        _renderedFrameCount = 0;
                        _lastFpsTick = now;
                        if (TxtLatency != null)
                        {
                            // Replaces within about a second any label set from the quality menu.
                            TxtLatency.Text = $" • {fps} FPS (DirectX)";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A decode error only drops this frame; the pipeline continues with the next one.
            Console.WriteLine("[Viewer] Erro ao renderizar quadro: " + ex.Message);
        }
        finally
        {
            // Cleared before the slot is checked; checking first would let a frame that arrives in
            // between find the flag still set, and no render would ever be queued for it.
            System.Threading.Interlocked.Exchange(ref _isRenderPending, 0);

            // Se chegou um quadro mais novo via rede durante o desenho do atual, agenda nova renderização
            if (_latestFrameBytes != null && System.Threading.Interlocked.CompareExchange(ref _isRenderPending, 1, 0) == 0)
            {
                // Queued again only when this call wins the CompareExchange, which keeps at most
                // one render pending.
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    RenderLatestFrame);
            }
        }
    }

    /// <summary>
    /// Invoke waits while the message box stays open; Close then raises the Closed handler, which
    /// disconnects and disposes the client.
    /// </summary>
    private void HandleSessionEnd()
    {
        this.Dispatcher.Invoke(() =>
        {
            ModernMessageBox.Show(this, "A sessão remota foi finalizada pelo cliente ou a conexão caiu.", "Sessão Encerrada", MessageBoxButton.OK, MessageBoxImage.Information);
            this.Close();
        });
    }

    /// <summary>
    /// Calcula a coordenada normalizada exata (0.0 a 1.0) dentro do quadro remoto, compensando o offset de redimensionamento (Stretch='Uniform'),
    /// Black Bars (barras pretas) e quaisquer redimensionamentos da janela.
    /// </summary>
    private (double nx, double ny) GetNormalizedCoordinates(Point pos)
    {
        // Before layout ActualWidth and ActualHeight are zero, and the point maps to (0, 0), the
        // remote top-left.
        double controlW = RemoteImage.ActualWidth;
        double controlH = RemoteImage.ActualHeight;
        if (controlW <= 0 || controlH <= 0) return (0, 0);

        // Letterbox math applies only to a bitmap source shown with Stretch.Uniform; in 1:1 mode
        // the code falls to the plain ratio at the end.
        if (RemoteImage.Source is System.Windows.Media.Imaging.BitmapSource bitmap && RemoteImage.Stretch == Stretch.Uniform)
        {
            double bitmapRatio = (double)bitmap.PixelWidth / bitmap.PixelHeight;
            double controlRatio = controlW / controlH;

            double renderW, renderH;
            double offsetX = 0, offsetY = 0;

            // Example: a 1000x500 control (ratio 2) and a 1920x1080 frame (about 1.78) fit by
            // height: renderW is about 888.9 and offsetX about 55.6, so a click at X 500 gives
            // (500 - 55.6) / 888.9 = 0.5.
            if (controlRatio > bitmapRatio)
            {
                // Imagem encaixada pela ALTURA (Barras pretas dos lados)
                renderH = controlH;
                renderW = renderH * bitmapRatio;
                offsetX = (controlW - renderW) / 2.0;
            }
            else
            {
                // Imagem encaixada pela LARGURA (Barras pretas em cima/baixo)
                renderW = controlW;
                // Example: an 800x600 control with a 1920x1080 frame gives renderH 450 and offsetY
                // 75, so a click at Y 75 maps to ny 0.
                renderH = renderW / bitmapRatio;
                offsetY = (controlH - renderH) / 2.0;
            }

            double relX = pos.X - offsetX;
            double relY = pos.Y - offsetY;

            // Clamping maps clicks on the black bars to the nearest edge of the remote screen.
            double nx = Math.Clamp(relX / renderW, 0.0, 1.0);
            double ny = Math.Clamp(relY / renderH, 0.0, 1.0);
            return (nx, ny);
        }

        // Without a bitmap, or with another Stretch, the position is scaled by the control size
        // alone.
        return (Math.Clamp(pos.X / controlW, 0.0, 1.0), Math.Clamp(pos.Y / controlH, 0.0, 1.0));
    }

    #region Captura de Mouse & Teclado (Passthrough de Baixa Latência)
    /// <summary>
    /// Each move event sends one message without throttling; the returned task is discarded.
    /// </summary>
    private void ScreenContainer_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        var pos = e.GetPosition(RemoteImage);
        var (nx, ny) = GetNormalizedCoordinates(pos);
        
        _ = _signaling.SendActionAsync("mouseMove", new MouseEventPayload { X = nx, Y = ny });
    }

    private void ScreenContainer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        var pos = e.GetPosition(RemoteImage);
        var (nx, ny) = GetNormalizedCoordinates(pos);
        // Any button that is neither right nor middle, including the extra X buttons, is sent as
        // "left".
        string btn = e.ChangedButton == MouseButton.Right ? "right" : (e.ChangedButton == MouseButton.Middle ? "middle" : "left");
        
        _ = _signaling.SendActionAsync("mouseDown", new MouseEventPayload { X = nx, Y = ny, Button = btn });
    }

    private void ScreenContainer_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        var pos = e.GetPosition(RemoteImage);
        var (nx, ny) = GetNormalizedCoordinates(pos);
        string btn = e.ChangedButton == MouseButton.Right ? "right" : (e.ChangedButton == MouseButton.Middle ? "middle" : "left");
        
        _ = _signaling.SendActionAsync("mouseUp", new MouseEventPayload { X = nx, Y = ny, Button = btn });
    }

    private void ScreenContainer_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        var pos = e.GetPosition(RemoteImage);
        var (nx, ny) = GetNormalizedCoordinates(pos);
        
        // e.Delta is passed unscaled, in WPF wheel units.
        _ = _signaling.SendActionAsync("mouseWheel", new MouseEventPayload { X = nx, Y = ny, DeltaY = e.Delta });
    }

    private void RemoteSessionViewerWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        // With the chat box focused the key is neither forwarded nor marked handled, so it types
        // locally.
        if (TxtChatMessage.IsFocused) return; // Deixa o teclado local digitar no chat
        
        // WPF reports Key.System while Alt is involved and puts the real key in SystemKey; the key
        // is then converted to a Win32 virtual-key code for the remote side.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        _ = _signaling.SendActionAsync("keyDown", new KeyEventPayload { KeyCode = vk });
        e.Handled = true;
    }

    private void RemoteSessionViewerWindow_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!_signaling.IsConnected) return;
        if (TxtChatMessage.IsFocused) return;
        
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        _ = _signaling.SendActionAsync("keyUp", new KeyEventPayload { KeyCode = vk });
        e.Handled = true;
    }
    #endregion

    #region Controles da Barra de Suporte
    /// <summary>
    /// Not modal; as an owned window it is closed together with this one.
    /// </summary>
    private void BtnFileTransfer_Click(object sender, RoutedEventArgs e)
    {
        var transferWin = new FileTransferWindow(_signaling, _targetSessionId)
        {
            Owner = this
        };
        transferWin.Show();
    }

    /// <summary>
    /// The menu is built again on each click; it sends IntParam 0, 1 or -1 to match the three
    /// headers.
    /// </summary>
    private void BtnMonitors_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();
        
        MenuItem monPrimary = new MenuItem { Header = "🖥️ Monitor 1 (Principal)" };
        monPrimary.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setMonitor", IntParam = 0 });
        };
        menu.Items.Add(monPrimary);

        MenuItem monSecondary = new MenuItem { Header = "🖥️ Monitor 2" };
        monSecondary.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setMonitor", IntParam = 1 });
        };
        menu.Items.Add(monSecondary);

        menu.Items.Add(new Separator());

        MenuItem monVirtual = new MenuItem { Header = "🖥️ Todos os Monitores (Virtual)" };
        monVirtual.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setMonitor", IntParam = -1 });
        };
        menu.Items.Add(monVirtual);

        // The menu opens at the mouse position because no PlacementTarget is set.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Rebuilt on each click so the input-block label reflects the current _clientInputBlocked.
    /// </summary>
    private void BtnActions_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();

        // 0. Desbloquear RDP (Restaura o console físico se estiver no RDP)
        MenuItem rdpItem = new MenuItem { Header = "⚡ Desbloquear RDP / Restaurar Console Local" };
        rdpItem.Click += (s, ev) => 
        { 
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "unlockRdp" });
            ModernMessageBox.Show(this, "Comando de restauração enviado!\nSe o computador remoto estava bloqueado ou desconectado na Área de Trabalho Remota (RDP), a sessão gráfica será restaurada.", "Desbloquear RDP", MessageBoxButton.OK, MessageBoxImage.Information);
        };
        menu.Items.Add(rdpItem);

        // 1. SAS Secure Desktop (Ctrl+Alt+Del)
        MenuItem cadItem = new MenuItem { Header = "⚡ Enviar Ctrl + Alt + Del (Desbloquear Login)" };
        cadItem.Click += (s, ev) => _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "cad" });
        menu.Items.Add(cadItem);

        // 2. Tecla Windows
        MenuItem winItem = new MenuItem { Header = "⊞ Pressionar Tecla Windows" };
        winItem.Click += (s, ev) => 
        { 
            // Sends a press and then a release with nothing between them, which acts as a single
            // tap of the key.
            _signaling.SendActionAsync("keyDown", new KeyEventPayload { KeyCode = 91 }); // VK_LWIN
            _signaling.SendActionAsync("keyUp", new KeyEventPayload { KeyCode = 91 }); 
        };
        menu.Items.Add(winItem);

        // 3. Bloquear Computador Remoto
        MenuItem lockItem = new MenuItem { Header = "🔒 Bloquear Computador Remoto (Win+L)" };
        lockItem.Click += (s, ev) => _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "lock" });
        menu.Items.Add(lockItem);

        // 4. Teclado Virtual (OSK)
        MenuItem oskItem = new MenuItem { Header = "⌨️ Abrir Teclado Virtual (OSK)" };
        oskItem.Click += (s, ev) => _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "osk" });
        menu.Items.Add(oskItem);

        menu.Items.Add(new Separator());

        // 5. Bloquear Entrada do Cliente
        MenuItem blockItem = new MenuItem { Header = _clientInputBlocked ? "✓ Desbloquear Entrada do Cliente" : "🚫 Bloquear Entrada do Cliente (Mouse/Teclado)" };
        blockItem.Click += (s, ev) =>
        {
            // Flipped locally before sending, and no reply is awaited before the message box
            // reports the new state.
            _clientInputBlocked = !_clientInputBlocked;
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "blockInput", BoolParam = _clientInputBlocked });
            ModernMessageBox.Show(this, _clientInputBlocked ? "Entrada do cliente bloqueada." : "Entrada do cliente liberada.", "Controle Remoto", MessageBoxButton.OK, MessageBoxImage.Information);
        };
        menu.Items.Add(blockItem);

        menu.Items.Add(new Separator());

        // 6. Reiniciar Computador Remoto
        MenuItem rebootItem = new MenuItem { Header = "🔄 Reiniciar Computador Remoto" };
        rebootItem.Click += (s, ev) =>
        {
            // Sent only after the user confirms Yes; No or closing the dialog sends nothing.
            if (ModernMessageBox.Show(this, "Deseja realmente reiniciar o computador remoto agora?", "Confirmar Reinicialização", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "reboot" });
            }
        };
        menu.Items.Add(rebootItem);

        // 7. Reiniciar em Safe Mode
        MenuItem safeRebootItem = new MenuItem { Header = "🛡️ Reiniciar em Modo de Segurança com Rede" };
        safeRebootItem.Click += (s, ev) =>
        {
            if (ModernMessageBox.Show(this, "Deseja reiniciar a máquina remota em MODO DE SEGURANÇA com suporte a Rede?", "Modo de Segurança", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "rebootSafe" });
            }
        };
        menu.Items.Add(safeRebootItem);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Paste sends the text directly and does not consult _autoClipboardSync or update
    /// _lastLocalClipboard.
    /// </summary>
    private void BtnClipboardMenu_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();

        // 1. Colar Texto Local -> Remoto
        MenuItem pasteItem = new MenuItem { Header = "📋 Colar Texto Copiado no Computador Remoto" };
        pasteItem.Click += (s, ev) =>
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    string txt = System.Windows.Clipboard.GetText();
                    // The clipboard message is queued before the key sequence, and the keys are
                    // released in reverse order of pressing: Ctrl down, V down, V up, Ctrl up.
                    _signaling.SendActionAsync("clipboard", new ClipboardPayload { Text = txt });
                    _signaling.SendActionAsync("keyDown", new KeyEventPayload { KeyCode = 0x11 }); // Ctrl
                    _signaling.SendActionAsync("keyDown", new KeyEventPayload { KeyCode = 0x56 }); // V
                    _signaling.SendActionAsync("keyUp", new KeyEventPayload { KeyCode = 0x56 });
                    _signaling.SendActionAsync("keyUp", new KeyEventPayload { KeyCode = 0x11 });
                }
            }
            catch { }
        };
        menu.Items.Add(pasteItem);

        // 2. Capturar Texto Remoto -> Local
        MenuItem copyItem = new MenuItem { Header = "📥 Capturar Área de Transferência Remota" };
        copyItem.Click += (s, ev) => 
        {
            // The reply comes back through HandleClipboardReceived, which writes it to the local
            // clipboard.
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "requestClipboard" });
        };
        menu.Items.Add(copyItem);

        menu.Items.Add(new Separator());

        // 3. Toggle de Sincronização Automática
        MenuItem syncItem = new MenuItem { Header = _autoClipboardSync ? "✓ Sincronização Automática Ativa" : "Sincronização Automática [Desativada]" };
        syncItem.Click += (s, ev) =>
        {
            // Nothing is sent to the remote; this only controls the local polling timer.
            _autoClipboardSync = !_autoClipboardSync;
        };
        menu.Items.Add(syncItem);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Each item sends a fixed IntParam and Extra pair and sets a provisional label, which the next
    /// FPS refresh in RenderLatestFrame overwrites.
    /// </summary>
    private void BtnQualityMenu_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();

        // 1. Modo Turbo (60 FPS)
        MenuItem turboItem = new MenuItem { Header = "🚀 Modo Turbo 60 FPS (Zero Latência - Padrão AnyDesk)" };
        turboItem.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setQuality", IntParam = 65, Extra = "60" });
            TxtLatency.Text = " • 60 FPS Turbo";
        };
        menu.Items.Add(turboItem);

        // 2. Equilibrado (30 FPS)
        MenuItem balancedItem = new MenuItem { Header = "⚖️ Equilibrado (30-45 FPS / Qualidade Padrão)" };
        balancedItem.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setQuality", IntParam = 75, Extra = "30" });
            TxtLatency.Text = " • 30 FPS Normal";
        };
        menu.Items.Add(balancedItem);

        // 3. Alta Definição (Alta Qualidade)
        MenuItem hdItem = new MenuItem { Header = "💎 Alta Definição (1080p/4K / Máxima Nitidez)" };
        hdItem.Click += (s, ev) =>
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setQuality", IntParam = 90, Extra = "60" });
            TxtLatency.Text = " • HD 1080p";
        };
        menu.Items.Add(hdItem);

        // 4. Econômico (Conexões Móveis / Lentas)
        MenuItem saveItem = new MenuItem { Header = "🌿 Econômico (15 FPS / Redes Móveis/Lentas)" };
        saveItem.Click += (s, ev) => 
        {
            _signaling.SendActionAsync("systemAction", new SystemActionPayload { Action = "setQuality", IntParam = 40, Extra = "15" });
            TxtLatency.Text = " • 15 FPS Eco";
        };
        menu.Items.Add(saveItem);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Changing Stretch also changes how GetNormalizedCoordinates maps clicks.
    /// </summary>
    private void BtnViewMode_Click(object sender, RoutedEventArgs e)
    {
        _isOriginalSize = !_isOriginalSize;
        if (_isOriginalSize)
        {
            RemoteImage.Stretch = Stretch.None;
            BtnViewMode.Content = "🔍 1:1 Real";
        }
        else
        {
            RemoteImage.Stretch = Stretch.Uniform;
            BtnViewMode.Content = "📐 Ajustar";
        }
    }

    /// <summary>
    /// Focusing the chat box is what makes the key preview handlers leave typing local.
    /// </summary>
    private void BtnChat_Click(object sender, RoutedEventArgs e)
    {
        PanelChatOverlay.Visibility = PanelChatOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (PanelChatOverlay.Visibility == Visibility.Visible)
        {
            TxtChatMessage.Focus();
        }
    }

    private void BtnCloseChat_Click(object sender, RoutedEventArgs e)
    {
        PanelChatOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnSendChat_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input is trimmed to empty and ignored.
        var text = TxtChatMessage.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        TxtChatMessage.Text = "";
        AddChatMessage("Você", text, isMe: true);

        // The message carries a UTC Unix time in milliseconds, while the local bubble shows local
        // HH:mm.
        _ = _signaling.SendActionAsync("chatMsg", new ChatMessagePayload
        {
            Sender = "Técnico RENNORIO",
            Text = text,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    private void TxtChatMessage_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter does nothing further in the text box after sending.
            BtnSendChat_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any incoming message reopens the overlay even if the user closed it.
    /// </summary>
    private void HandleChatReceived(ChatMessagePayload chat)
    {
        this.Dispatcher.Invoke(() =>
        {
            PanelChatOverlay.Visibility = Visibility.Visible;
            AddChatMessage(chat.Sender, chat.Text, isMe: false);
        });
    }

    /// <summary>
    /// The bubble time is the local time when it is added, not the payload Timestamp; own messages
    /// align right and the rest align left.
    /// </summary>
    private void AddChatMessage(string sender, string message, bool isMe)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(isMe ? Color.FromRgb(0x1D, 0x4E, 0xD8) : Color.FromRgb(0x1E, 0x29, 0x3B)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = isMe ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 240
        };

        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = $"{sender} • {DateTime.Now:HH:mm}",
            FontSize = 9.5,
            Foreground = new SolidColorBrush(isMe ? Color.FromRgb(0xBF, 0xDB, 0xFE) : Color.FromRgb(0x94, 0xA3, 0xB8)),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        sp.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap
        });

        border.Child = sp;
        PanelChatMessages.Children.Add(border);
        // Keeps the newest message in view after each addition.
        ScrollChat.ScrollToEnd();
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        _isFullscreen = !_isFullscreen;
        if (_isFullscreen)
        {
            // Removing the border before maximizing makes the image fill the whole screen.
            this.WindowStyle = WindowStyle.None;
            this.WindowState = WindowState.Maximized;
            BtnFullscreen.Content = "🗗 Restaurar";
        }
        else
        {
            // Restoring always returns to a bordered, normal-size window, whatever state the
            // window had before fullscreen.
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.WindowState = WindowState.Normal;
            BtnFullscreen.Content = "⛶ Tela Cheia";
        }
    }

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        // Only Yes ends the session; any other answer leaves everything running.
        if (ModernMessageBox.Show(this,
                "Deseja realmente encerrar a sessão de suporte remoto?",
                "Encerrar Sessão",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Timers are stopped before disconnecting; Close then raises the Closed handler, which
            // repeats the stops and disconnect and adds Dispose.
            _initialFrameWatchdog?.Stop();
            _clipboardTimer?.Stop();
            _signaling.Disconnect();
            this.Close();
        }
    }

    /// <summary>
    /// Runs for every close path (session end, the disconnect button or the window's own close), so
    /// cleanup lives here.
    /// </summary>
    private void RemoteSessionViewerWindow_Closed(object sender, EventArgs e)
    {
        _initialFrameWatchdog?.Stop();
        _clipboardTimer?.Stop();
        _signaling.Disconnect();
        _signaling.Dispose();
    }
    #endregion
}
