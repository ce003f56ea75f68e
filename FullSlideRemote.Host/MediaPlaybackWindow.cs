/*
 * Shows one file sent from the phone on the media monitor: a borderless, black, topmost window
 * with a MediaElement for audio and video and an Image for pictures. It carries out the phone's
 * playback commands and reports what it is doing as a MediaPlaybackState. Ended is raised when the
 * file ends or a fade-out reaches silence; the caller then closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Remote;

namespace FullSlideRemote.Host;

public sealed class MediaPlaybackWindow : Window
{
    /// <summary>
    /// A fade-out takes thirty steps of 100 ms, about three seconds from the current volume to 0.
    /// </summary>
    private const int FadeSteps = 30;

    private readonly MediaControlEventArgs _file;
    private readonly bool _isImage;
    private readonly MediaElement _player = new()
    {
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Manual,
        Stretch = Stretch.Uniform
    };
    private readonly RotateTransform _rotation = new();
    private readonly DispatcherTimer _fadeTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private bool _paused;
    private int _volumePercent = 100;
    private double _fadeStep;

    public event EventHandler? Ended;

    public MediaPlaybackWindow(MediaControlEventArgs file)
    {
        _file = file;
        _isImage = (file.ContentType ?? string.Empty).StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        Background = Brushes.Black;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;

        // The layout transform turns the picture and keeps it inside the window at 90 and 270
        // degrees.
        Content = new Grid
        {
            LayoutTransform = _rotation,
            Children =
            {
                _isImage ? new Image { Stretch = Stretch.Uniform, Source = PdfPresentationWindow.LoadBitmap(File.ReadAllBytes(file.FilePath!)) } : _player
            }
        };

        if (!_isImage)
        {
            _player.Source = new Uri(file.FilePath!);
        }

        _player.MediaEnded += (_, _) => Ended?.Invoke(this, EventArgs.Empty);
        _fadeTimer.Tick += (_, _) =>
        {
            _player.Volume = Math.Max(0, _player.Volume - _fadeStep);
            if (_player.Volume <= 0)
            {
                _fadeTimer.Stop();
                Ended?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    /// <summary>
    /// True while audio or video is playing, so the caller keeps reporting its position.
    /// </summary>
    public bool IsPlaying => !_isImage && !_paused;

    public void Play(MonitorDescriptor? monitor)
    {
        if (monitor is not null)
        {
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = monitor.Left;
            Top = monitor.Top;
            Width = monitor.Width;
            Height = monitor.Height;
        }

        Show();
        Activate();
        if (!_isImage)
        {
            _player.Volume = _volumePercent / 100d;
            _player.Play();
        }
    }

    /// <summary>
    /// Every command but play and stop, which the caller handles by opening or closing the window.
    /// </summary>
    public void Execute(MediaControlEventArgs command)
    {
        switch (command.Command)
        {
            case "pause_toggle":
                if (_paused)
                {
                    _player.Play();
                }
                else
                {
                    _player.Pause();
                }

                _paused = !_paused;
                break;

            case "seek" when command.PositionSeconds is { } seconds:
                _player.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
                break;

            case "volume_up":
            case "volume_down":
                _volumePercent = Math.Clamp(_volumePercent + (command.Command == "volume_up" ? 10 : -10), 0, 100);
                _player.Volume = _volumePercent / 100d;
                break;

            case "fadeout":
                _fadeStep = Math.Max(_player.Volume / FadeSteps, 0.001);
                _fadeTimer.Start();
                break;

            case "rotate_clockwise":
                _rotation.Angle = (_rotation.Angle + 90) % 360;
                break;
        }
    }

    public MediaPlaybackState BuildState()
    {
        var duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0d;
        return new MediaPlaybackState(
            true,
            _file.FileId ?? string.Empty,
            _file.FileName ?? string.Empty,
            _file.ContentType ?? string.Empty,
            _paused,
            !_isImage && duration > 0,
            _isImage ? 0d : _player.Position.TotalSeconds,
            duration,
            _fadeTimer.IsEnabled ? (int)Math.Round(_player.Volume * 100) : _volumePercent,
            (int)_rotation.Angle);
    }

    protected override void OnClosed(EventArgs e)
    {
        _fadeTimer.Stop();
        _player.Stop();
        _player.Close();
        base.OnClosed(e);
    }
}
