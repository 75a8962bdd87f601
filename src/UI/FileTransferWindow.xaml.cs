/*
 * Browses folders on the remote computer over a signaling client passed in by the caller. Opening
 * the window asks for the top level (empty path), double-clicking a folder asks for that folder,
 * and Up asks for the parent. A request is only sent; the list changes when the reply arrives. The
 * reply's path, not the requested one, becomes the current path that Up works from.
 */
using System.Windows;
using System.Windows.Input;
using RemoteDesk.Core.Network;
using RemoteDesk.Core.Signaling;

namespace RemoteDesk.UI;

/// <summary>
/// Navegador das pastas do computador remoto: cada pasta aberta envia "fsList" e a resposta
/// (fsListResponse) preenche a lista.
/// </summary>
public partial class FileTransferWindow : Window
{
    private readonly SignalingClient _signaling;
    private string _currentPath = "";

    public FileTransferWindow(SignalingClient signaling, string targetSessionId)
    {
        InitializeComponent();
        _signaling = signaling;
        Title = "Arquivos Remotos — " + targetSessionId;

        Loaded += (s, e) =>
        {
            // Subscribed on Loaded and removed on Closed, so a closed window stops handling
            // replies from the client it was given.
            _signaling.OnFsListResponseReceived += HandleFsListResponse;
            RequestList("");
        };
        Closed += (s, e) => _signaling.OnFsListResponseReceived -= HandleFsListResponse;
    }

    private void RequestList(string path)
    {
        _ = _signaling.SendActionAsync("fsList", new FsListPayload { Path = path });
    }

    private void HandleFsListResponse(FsListResponsePayload response)
    {
        // Invoke runs the update on the window's UI thread, whichever thread raised the reply.
        this.Dispatcher.Invoke(() =>
        {
            _currentPath = response.CurrentPath;
            TxtCurrentPath.Text = string.IsNullOrEmpty(_currentPath) ? "Este Computador" : _currentPath;
            ListItems.ItemsSource = response.Items;
        });
    }

    private void ListItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListItems.SelectedItem is FsItemModel item && item.IsDirectory)
        {
            RequestList(item.Path);
        }
    }

    private void BtnUp_Click(object sender, RoutedEventArgs e)
    {
        // Acima da raiz de uma unidade fica o nível superior (caminho vazio).
        if (string.IsNullOrEmpty(_currentPath)) return;
        // E.g. C:\Users gives C:\, and C:\ gives null, which becomes the empty top-level path.
        RequestList(System.IO.Path.GetDirectoryName(_currentPath) ?? "");
    }
}
