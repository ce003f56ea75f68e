/*
 * Immutable records for the host's health report, its server connection details and its discovery
 * announcement.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record HealthResponse(
    bool Ok,
    bool Running,
    string Product,
    string Version,
    string HostName,
    string SourceType);

public sealed record RemoteServerInfo(
    bool IsRunning,
    string Url,
    string Password,
    int Port,
    string PairingPayload = "");

/// <summary>
/// Records compare by value, so two announcements are equal only when every field, timestamp
/// included, matches.
/// </summary>
public sealed record HostDiscoveryAnnouncement(
    string ProductId,
    string Product,
    string Version,
    int ProtocolVersion,
    string HostId,
    string HostName,
    string Url,
    int Port,
    string SourceType,
    bool Active,
    long TimestampUtcMs);
