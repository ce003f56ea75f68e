/*
 * Snapshot of the playing video or audio file; position and duration are fractional seconds.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record MediaPlaybackState(
    bool Active,
    string FileId,
    string FileName,
    string ContentType,
    bool Paused,
    bool CanSeek,
    double PositionSeconds,
    double DurationSeconds,
    int VolumePercent,
    int RotationDegrees);
