/*
 * Event payloads that RemoteServerService raises to the host: operator cues, pairing requests
 * waiting for approval, received uploads and media playback commands.
 */
namespace FullSlideRemote.Core.Remote;

public sealed record OperatorCueEventArgs(string Label, string Comment);

public sealed record PairingApprovalRequestedEventArgs(PairingRequestSnapshot Request);

public sealed record MediaUploadedEventArgs(string FileName, string SavedPath, string? ContentType, long SizeBytes);

/// <summary>
/// Only "play" carries the file name, path and content type; the other commands pass the phone's
/// values as sent.
/// </summary>
public sealed record MediaControlEventArgs(
    string Command,
    string? FileId,
    string? FileName,
    string? FilePath,
    string? ContentType,
    double? PositionSeconds = null,
    int? VolumePercent = null);
