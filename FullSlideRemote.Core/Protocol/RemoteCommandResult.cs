/*
 * Outcome of a command: success flag, message, and a presentation state snapshot.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record RemoteCommandResult(
    bool Ok,
    string Message,
    PresentationState State);
