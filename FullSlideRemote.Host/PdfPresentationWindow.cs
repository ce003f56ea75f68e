/*
 * Shows a borderless, topmost black window with one slide image at a time. It turns input into
 * events rather than acting on it: arrow, page, space and backspace keys raise NextRequested or
 * PreviousRequested, and Escape or the close button raises CloseRequested. The caller places the
 * window with OpenFullscreen, sends an image or a blank state through SetPageImage, and ends the
 * show with ClosePresentation. Mouse movement or clicks reveal the cursor and close button, and
 * one shared four-second timer hides them again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FullSlideRemote.Host;

public sealed class PdfPresentationWindow : Window
{
    private readonly Grid _rootGrid;
    private readonly Image _pageImage;
    private readonly Button _closeButton;
    /// <summary>
    /// Restarted on every mouse move or click, and its Tick hides the cursor and button, so the
    /// overlay disappears four seconds after the last mouse activity.
    /// </summary>
    private readonly DispatcherTimer _overlayTimer;

    public event EventHandler? CloseRequested;
    public event EventHandler? NextRequested;
    public event EventHandler? PreviousRequested;

    public PdfPresentationWindow()
    {
        Background = Brushes.Black;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // The cursor starts hidden and appears only while the overlay is shown.
        Cursor = Cursors.None;

        _rootGrid = new Grid();
        // Uniform stretch keeps the page's aspect ratio, and the window's black background fills
        // the leftover bars.
        _pageImage = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        _rootGrid.Children.Add(_pageImage);

        _closeButton = new Button
        {
            Content = "Fechar",
            Width = 116,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(20),
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Color.FromRgb(216, 232, 248)),
            Foreground = new SolidColorBrush(Color.FromRgb(16, 32, 43)),
            FontWeight = FontWeights.SemiBold
        };

        // The button does not close the window itself; it only raises CloseRequested, the same
        // path Escape takes.
        _closeButton.Click += (_, _) => RequestClose();
        _rootGrid.Children.Add(_closeButton);

        _overlayTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };

        _overlayTimer.Tick += (_, _) => HideCloseOverlay();

        MouseMove += (_, _) => ShowCloseOverlay();
        MouseLeftButtonUp += (_, e) =>
        {
            ShowCloseOverlay();
            e.Handled = true;
        };
        MouseRightButtonUp += (_, e) =>
        {
            ShowCloseOverlay();
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape)
            {
                RequestClose();
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Right or Key.Down or Key.PageDown or Key.Space)
            {
                NextRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Left or Key.Up or Key.PageUp or Key.Back)
            {
                PreviousRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        };

        Content = _rootGrid;
    }

    public void OpenFullscreen(MonitorDescriptor? preferredMonitor = null)
    {
        // An explicit monitor wins; otherwise MonitorDiscovery.Resolve(null) picks one, and a null
        // result returns without showing the window.
        var target = preferredMonitor ?? MonitorDiscovery.Resolve(null);
        if (target is null)
        {
            return;
        }

        // Restoring to Normal first lets the Left, Top, Width and Height below act as the window's
        // bounds, so it covers exactly the target monitor's rectangle.
        WindowState = WindowState.Normal;
        Left = target.Left;
        Top = target.Top;
        Width = target.Width;
        Height = target.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The window is shown only once, so a repeat call just moves it and reactivates it, which
        // gives the key handlers focus.
        if (!IsVisible)
        {
            Show();
        }

        Activate();
    }

    public void SetPageImage(byte[] imageBytes, bool blackScreen)
    {
        if (blackScreen)
        {
            // When blanking, imageBytes is ignored and the collapsed image leaves only the black
            // background.
            _pageImage.Visibility = Visibility.Collapsed;
            Background = Brushes.Black;
            return;
        }

        try
        {
            Background = Brushes.Black;
            _pageImage.Visibility = Visibility.Visible;
            _pageImage.Source = LoadBitmap(imageBytes);
        }
        catch
        {
            // Any load failure, including empty or undecodable bytes, ends in the same black
            // screen as blanking instead of throwing to the caller.
            _pageImage.Source = null;
            _pageImage.Visibility = Visibility.Collapsed;
            Background = Brushes.Black;
        }
    }

    public void ClosePresentation()
    {
        // Stopping the timer means no later Tick changes the overlay after the show ends.
        _overlayTimer.Stop();
        _closeButton.Visibility = Visibility.Collapsed;
        _pageImage.Source = null;
        if (IsVisible)
        {
            Close();
        }
    }

    private void RequestClose()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    internal static BitmapImage LoadBitmap(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes all pixels during EndInit, so disposing the stream at the end of the
        // using is fine. Freeze makes the bitmap read-only and usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void ShowCloseOverlay()
    {
        Cursor = Cursors.Arrow;
        _closeButton.Visibility = Visibility.Visible;
        // Stop then Start restarts the countdown. For example, moves at 0s and 3s keep the button
        // visible until 7s.
        _overlayTimer.Stop();
        _overlayTimer.Start();
    }

    private void HideCloseOverlay()
    {
        _overlayTimer.Stop();
        _closeButton.Visibility = Visibility.Collapsed;
        Cursor = Cursors.None;
    }
}
