/*
 * The host's side of /api/monitors: lists the PC's monitors, keeps which one shows media and which
 * shows the presentation (the primary for both at start), and the PC alert-sound switch (on at
 * start). A chosen presentation monitor goes to both presentation backends.
 */
using FullSlideRemote.Core.PowerPoint;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Remote;

namespace FullSlideRemote.Host;

public sealed class HostMonitorSettingsController : IHostMonitorSettingsController
{
    private readonly object _sync = new();
    private readonly PdfPresentationBackend _pdfBackend;
    private readonly PowerPointPresentationBackend _powerPointBackend;
    private string _mediaMonitorDeviceName;
    private string _presentationMonitorDeviceName;
    private bool _pcAlertSoundEnabled = true;

    public HostMonitorSettingsController(PdfPresentationBackend pdfBackend, PowerPointPresentationBackend powerPointBackend)
    {
        _pdfBackend = pdfBackend;
        _powerPointBackend = powerPointBackend;
        var primary = MonitorDiscovery.Resolve(null)?.DeviceName ?? string.Empty;
        _mediaMonitorDeviceName = primary;
        _presentationMonitorDeviceName = primary;
    }

    public string MediaMonitorDeviceName
    {
        get
        {
            lock (_sync)
            {
                return _mediaMonitorDeviceName;
            }
        }
    }

    public bool PcAlertSoundEnabled
    {
        get
        {
            lock (_sync)
            {
                return _pcAlertSoundEnabled;
            }
        }
    }

    public HostMonitorSettingsResponse GetMonitorSettings()
    {
        var monitors = MonitorDiscovery.GetMonitors();
        lock (_sync)
        {
            // For example "Monitor 2 - 1920x1080", with " (principal)" after the primary one.
            var options = monitors
                .Select((monitor, index) => new HostMonitorOption(
                    monitor.DeviceName,
                    $"Monitor {index + 1} - {monitor.Width}x{monitor.Height}" + (monitor.IsPrimary ? " (principal)" : string.Empty),
                    monitor.IsPrimary))
                .ToList();
            return new HostMonitorSettingsResponse(options, _mediaMonitorDeviceName, _presentationMonitorDeviceName, _pcAlertSoundEnabled);
        }
    }

    /// <summary>
    /// Blank or unknown names leave that choice as it was; a null alert switch leaves it too.
    /// </summary>
    public HostMonitorSettingsResponse UpdateMonitorSettings(HostMonitorSettingsRequest request)
    {
        var monitors = MonitorDiscovery.GetMonitors();
        var presentationIndex = FindMonitor(monitors, request.PresentationMonitorDeviceName);
        var mediaIndex = FindMonitor(monitors, request.MediaMonitorDeviceName);
        lock (_sync)
        {
            if (presentationIndex >= 0)
            {
                var monitor = monitors[presentationIndex];
                _presentationMonitorDeviceName = monitor.DeviceName;
                _pdfBackend.SetOutputMonitor(monitor.DeviceName);
                _powerPointBackend.SetOutputMonitorBounds(presentationIndex, monitor.Left, monitor.Top, monitor.Width, monitor.Height);
            }

            if (mediaIndex >= 0)
            {
                _mediaMonitorDeviceName = monitors[mediaIndex].DeviceName;
            }

            if (request.PcAlertSoundEnabled is { } soundEnabled)
            {
                _pcAlertSoundEnabled = soundEnabled;
            }
        }

        return GetMonitorSettings();
    }

    private static int FindMonitor(IReadOnlyList<MonitorDescriptor> monitors, string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return -1;
        }

        for (var index = 0; index < monitors.Count; index++)
        {
            if (string.Equals(monitors[index].DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}
