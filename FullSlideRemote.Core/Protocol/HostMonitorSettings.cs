/*
 * Wire records for listing host monitors and for reading or changing which monitor shows media and
 * which shows the presentation, plus the PC alert-sound switch.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record HostMonitorOption(
    string DeviceName,
    string DisplayName,
    bool IsPrimary);

public sealed record HostMonitorSettingsResponse(
    IReadOnlyList<HostMonitorOption> Monitors,
    string MediaMonitorDeviceName,
    string PresentationMonitorDeviceName,
    bool PcAlertSoundEnabled);

/// <summary>
/// PcAlertSoundEnabled defaults to null, so a request may change only the monitor choices and leave
/// the field out.
/// </summary>
public sealed record HostMonitorSettingsRequest(
    string MediaMonitorDeviceName,
    string PresentationMonitorDeviceName,
    bool? PcAlertSoundEnabled = null);
