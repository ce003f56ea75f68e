/*
 * Immutable snapshot of the slide show: position, elapsed timers, screen state and the commands
 * the remote may send.
 */
namespace FullSlideRemote.Core.Protocol;

using System;
using System.Collections.Generic;

public sealed record PresentationState(
    string SourceType,
    string SourceLabel,
    string Title,
    int CurrentIndex,
    int TotalCount,
    bool Running,
    bool BlackScreen,
    string StatusText,
    string ConnectionState,
    int SessionElapsedSeconds,
    int SlideElapsedSeconds,
    string PreviewToken,
    IReadOnlyList<string> AvailableCommands,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Set by initializer, outside the constructor; defaults to empty rather than null.
    /// </summary>
    public string SpeakerNotes { get; init; } = string.Empty;
}
