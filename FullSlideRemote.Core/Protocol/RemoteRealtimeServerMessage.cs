/*
 * Immutable realtime server message: a required Type plus optional state, result, text and preview
 * fields that default to null.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record RemoteRealtimeServerMessage(
    string Type,
    PresentationState? State = null,
    MediaPlaybackState? Playback = null,
    RemoteCommandResult? Result = null,
    string? Message = null,
    int? PreviewIndex = null,
    string? PreviewContentType = null,
    string? PreviewImage = null);
