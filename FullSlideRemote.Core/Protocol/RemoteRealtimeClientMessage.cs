/*
 * Immutable realtime client message: a required Type plus optional fields that default to null.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record RemoteRealtimeClientMessage(
    string Type,
    string? ActionId = null,
    int? SlideNumber = null,
    string? Message = null);
