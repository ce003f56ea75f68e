/*
 * Reads host monitor settings or applies a request, and both calls answer with a settings
 * response.
 */
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Remote;

public interface IHostMonitorSettingsController
{
    HostMonitorSettingsResponse GetMonitorSettings();
    HostMonitorSettingsResponse UpdateMonitorSettings(HostMonitorSettingsRequest request);
}
