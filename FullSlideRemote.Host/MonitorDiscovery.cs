/*
 * Lists the PC's monitors and resolves a monitor by its device name: a blank name gives the
 * primary monitor, and null means nothing fits.
 */
using System.Windows.Forms;

namespace FullSlideRemote.Host;

public sealed record MonitorDescriptor(
    string DeviceName,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary);

public static class MonitorDiscovery
{
    public static IReadOnlyList<MonitorDescriptor> GetMonitors()
        => Screen.AllScreens
            .Select(screen => new MonitorDescriptor(
                screen.DeviceName,
                screen.Bounds.Left,
                screen.Bounds.Top,
                screen.Bounds.Width,
                screen.Bounds.Height,
                screen.Primary))
            .ToList();

    public static MonitorDescriptor? Resolve(string? deviceName)
    {
        var monitors = GetMonitors();
        return string.IsNullOrWhiteSpace(deviceName)
            ? monitors.FirstOrDefault(monitor => monitor.IsPrimary)
            : monitors.FirstOrDefault(monitor => string.Equals(monitor.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
    }
}
