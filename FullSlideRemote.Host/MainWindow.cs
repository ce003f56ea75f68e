/*
 * The host's main window, built in code. It creates the PowerPoint, PDF and simulator backends,
 * the monitor settings and the remote server, lets the operator pick the source and its file,
 * shows the server's URL, pairing QR code, log and operator cues, and asks the operator to approve
 * each phone. Media sent from the phone plays in a MediaPlaybackWindow on the media monitor. A
 * one-second timer pushes presentation changes made on the PC, and the position of playing media,
 * to the phones. Server events arrive on other threads and are handed to the Dispatcher.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FullSlideRemote.Core.PowerPoint;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Remote;
using Microsoft.Win32;

namespace FullSlideRemote.Host;

public sealed class MainWindow : Window
{
    private readonly PowerPointPresentationBackend _powerPointBackend = new();
    private readonly PdfPresentationBackend _pdfBackend;
    private readonly MockPresentationBackend _mockBackend = new();
    private readonly MutablePresentationBackendProvider _provider;
    private readonly HostMonitorSettingsController _monitorSettings;
    private readonly RemoteServerService _server;
    /// <summary>
    /// Request ids already put to the operator; the phone's polling raises the same request again.
    /// </summary>
    private readonly HashSet<string> _askedPairingRequests = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _stateTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ComboBox _sourceBox = new() { ItemsSource = new[] { "PowerPoint", "PDF", "Simulador" }, SelectedIndex = 0, Width = 160 };
    private readonly ComboBox _powerPointTargets = new() { Width = 360 };
    private readonly TextBlock _targetText = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _urlText = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
    private readonly Image _qrImage = new() { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _cueText = new() { FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
    private readonly ListBox _logList = new() { Height = 180 };
    private MediaPlaybackWindow? _mediaWindow;
    private string _lastPreviewToken = string.Empty;
    private bool _serverStopped;

    public MainWindow()
    {
        Title = "FullSlide Remote";
        Width = 760;
        Height = 820;
        _pdfBackend = new PdfPresentationBackend(Dispatcher);
        _provider = new MutablePresentationBackendProvider(_powerPointBackend);
        _monitorSettings = new HostMonitorSettingsController(_pdfBackend, _powerPointBackend);
        _server = new RemoteServerService(_provider, _monitorSettings);

        var refreshButton = new Button { Content = "Atualizar", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
        var pdfButton = new Button { Content = "Abrir PDF...", Padding = new Thickness(12, 2, 12, 2) };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Row(new TextBlock { Text = "Fonte: ", VerticalAlignment = VerticalAlignment.Center }, _sourceBox));
        panel.Children.Add(Row(new TextBlock { Text = "PowerPoint: ", VerticalAlignment = VerticalAlignment.Center }, _powerPointTargets, refreshButton));
        panel.Children.Add(Row(pdfButton));
        panel.Children.Add(_targetText);
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(_urlText);
        panel.Children.Add(_qrImage);
        panel.Children.Add(_cueText);
        panel.Children.Add(_logList);
        Content = new ScrollViewer { Content = panel };

        _sourceBox.SelectionChanged += (_, _) => SelectSource();
        refreshButton.Click += (_, _) => RefreshPowerPointTargets();
        _powerPointTargets.SelectionChanged += (_, _) =>
        {
            if (_powerPointTargets.SelectedItem is PresentationTarget target && !_powerPointBackend.BindTarget(target.Id))
            {
                AddLog("Apresentacao nao encontrada no PowerPoint: " + target.Title);
            }

            ShowTargetName();
        };
        pdfButton.Click += (_, _) => ChoosePdf();

        _server.LogReceived += (_, line) => Dispatcher.BeginInvoke(() => AddLog(line));
        _server.StatusChanged += (_, info) => Dispatcher.BeginInvoke(() => ShowServerInfo(info));
        _server.PairingApprovalRequested += (_, e) => Dispatcher.BeginInvoke(() => AskPairingApproval(e.Request));
        _server.OperatorCueReceived += (_, e) => Dispatcher.BeginInvoke(() => ShowOperatorCue(e));
        _server.MediaControlRequested += (_, e) => Dispatcher.BeginInvoke(() => HandleMediaCommand(e));
        _stateTimer.Tick += async (_, _) =>
        {
            if (_mediaWindow?.IsPlaying == true)
            {
                ReportMediaState();
            }

            await PublishPcChangesAsync();
        };

        Loaded += async (_, _) =>
        {
            RefreshPowerPointTargets();
            await _server.StartAsync();
            _stateTimer.Start();
        };
        Closing += async (_, e) =>
        {
            // The window stays open until the server has stopped, then closes again.
            if (_serverStopped)
            {
                return;
            }

            e.Cancel = true;
            _stateTimer.Stop();
            _mediaWindow?.Close();
            await _server.DisposeAsync();
            _serverStopped = true;
            Close();
        };
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var child in children)
        {
            row.Children.Add(child);
        }

        return row;
    }

    private void SelectSource()
    {
        IPresentationBackend backend = _sourceBox.SelectedIndex switch
        {
            1 => _pdfBackend,
            2 => _mockBackend,
            _ => _powerPointBackend
        };
        _provider.SetCurrent(backend);
        AddLog("Fonte selecionada: " + _sourceBox.SelectedItem);
        ShowTargetName();
    }

    private void RefreshPowerPointTargets()
    {
        _powerPointTargets.ItemsSource = _powerPointBackend.ListTargets();
    }

    private void ChoosePdf()
    {
        var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _pdfBackend.BindTarget(dialog.FileName, out var message);
        AddLog(message);
        ShowTargetName();
    }

    private void ShowTargetName()
    {
        var name = _provider.Current switch
        {
            PowerPointPresentationBackend powerPoint => powerPoint.CurrentTargetName,
            PdfPresentationBackend pdf => pdf.CurrentTargetName,
            _ => "Apresentacao de teste"
        };
        _targetText.Text = "Vinculado: " + (string.IsNullOrWhiteSpace(name) ? "nenhum" : name);
    }

    private void ShowServerInfo(RemoteServerInfo info)
    {
        _urlText.Text = info.IsRunning ? info.Url : "Controle remoto desligado";
        _qrImage.Source = string.IsNullOrWhiteSpace(info.PairingPayload)
            ? null
            : PdfPresentationWindow.LoadBitmap(QrCodeService.GeneratePng(info.PairingPayload));
    }

    private void AskPairingApproval(PairingRequestSnapshot request)
    {
        if (!_askedPairingRequests.Add(request.Id))
        {
            return;
        }

        var answer = MessageBox.Show(
            this,
            $"Permitir que {request.DeviceName} ({request.RemoteAddress}) controle a apresentacao?",
            "Pareamento",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            _server.ApprovePairingRequest(request.Id, out _);
        }
        else
        {
            _server.RejectPairingRequest(request.Id, out _);
        }
    }

    private void ShowOperatorCue(OperatorCueEventArgs cue)
    {
        _cueText.Text = cue.Label + ": " + cue.Comment;
        if (_monitorSettings.PcAlertSoundEnabled)
        {
            SystemSounds.Exclamation.Play();
        }
    }

    /// <summary>
    /// Play opens the file in a new window on the media monitor and stop closes it; the window
    /// carries out the rest. The phones hear the outcome after every command.
    /// </summary>
    private void HandleMediaCommand(MediaControlEventArgs command)
    {
        try
        {
            switch (command.Command)
            {
                case "play":
                    CloseMediaWindow();
                    var window = new MediaPlaybackWindow(command);
                    window.Ended += (_, _) =>
                    {
                        if (_mediaWindow == window)
                        {
                            CloseMediaWindow();
                            ReportMediaState();
                        }
                    };
                    _mediaWindow = window;
                    window.Play(MonitorDiscovery.Resolve(_monitorSettings.MediaMonitorDeviceName));
                    break;

                case "stop":
                    CloseMediaWindow();
                    break;

                default:
                    _mediaWindow?.Execute(command);
                    break;
            }
        }
        catch (Exception ex)
        {
            CloseMediaWindow();
            AddLog("Falha ao reproduzir midia: " + ex.Message);
        }

        ReportMediaState();
    }

    private void CloseMediaWindow()
    {
        var window = _mediaWindow;
        _mediaWindow = null;
        window?.Close();
    }

    /// <summary>
    /// With no window open, the idle state that RemoteServerService itself starts from.
    /// </summary>
    private void ReportMediaState()
        => _server.UpdateMediaPlaybackState(_mediaWindow?.BuildState()
            ?? new MediaPlaybackState(false, string.Empty, string.Empty, string.Empty, false, false, 0d, 0d, 100, 0));

    /// <summary>
    /// A page turned on the PC (PDF window keys, a PowerPoint clicker) changes the backend's
    /// PreviewToken; only then is the state sent to the phones.
    /// </summary>
    private async Task PublishPcChangesAsync()
    {
        try
        {
            var state = await _provider.Current.GetStateAsync(CancellationToken.None);
            ShowTargetName();
            if (state.PreviewToken == _lastPreviewToken)
            {
                return;
            }

            _lastPreviewToken = state.PreviewToken;
            await _server.PublishPresentationStateAsync(state);
        }
        catch (Exception ex)
        {
            AddLog("Falha ao publicar o estado: " + ex.Message);
        }
    }

    private void AddLog(string line)
    {
        _logList.Items.Add(line);
        _logList.ScrollIntoView(line);
    }
}
