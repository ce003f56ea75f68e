/*
 * The remote's requested action; slide number and message default to null when omitted.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record RemoteActionRequest(
    string ActionId,
    int? SlideNumber = null,
    string? Message = null);
