/*
 * Records for the media upload, listing and playback-control messages; upload replies give the
 * size in bytes and the saved file's path.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record MediaUploadResponse(
    bool Ok,
    string? Message,
    string? FileId,
    string? FileName,
    long SizeBytes,
    string? ContentType,
    string? SavedPath);

public sealed record MediaFileItem(
    string Id,
    string FileName,
    long SizeBytes,
    string ContentType,
    DateTimeOffset CreatedAt);

/// <summary>
/// Every argument after Command defaults to null, so a command can leave out the values it does not
/// use.
/// </summary>
public sealed record MediaControlRequest(
    string Command,
    string? FileId = null,
    double? PositionSeconds = null,
    int? VolumePercent = null);

public sealed record MediaControlResponse(bool Ok, string? Message);
