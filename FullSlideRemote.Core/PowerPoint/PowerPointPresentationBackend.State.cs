/*
 * Builds live PresentationState snapshots of a linked presentation through a late-bound automation
 * object, and can start its slideshow. BuildStateLocked uses the slideshow window when one is
 * passed; otherwise it looks up the presentation by the target name. It keeps the session start,
 * last slide and black-screen fields across calls so the timers keep running, and it resets them
 * whenever no slideshow is passed.
 */
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    /// <summary>
    /// Zero means no slide has been recorded yet, so the first build during a show always differs
    /// from it and starts the slide timer.
    /// </summary>
    private int _lastSlideIndex;

    private PresentationState BuildStateLocked(dynamic app, dynamic? slideShow)
    {
        dynamic? presentation = slideShow is null
            ? FindPresentation(app, _targetPresentationName)
            : slideShow.Presentation;
        if (presentation is null)
        {
            return BuildDisconnectedState(string.IsNullOrWhiteSpace(_targetPresentationName)
                ? "Nenhuma apresentacao vinculada."
                : "A apresentacao vinculada nao foi encontrada.");
        }

        var activeTitle = (string)Convert.ToString(presentation.Name) ?? _targetPresentationName!;
        var count = SafeInt(() => presentation.Slides.Count, 0);
        // Outside a slideshow, or if the position can't be read, the slide is reported as 1.
        var slide = slideShow is not null ? SafeInt(() => slideShow.View.CurrentShowPosition, 1) : 1;
        var isInSlideshow = slideShow is not null;
        if (isInSlideshow)
        {
            // This is set only once per show, so the session timer survives slide changes.
            _sessionStartedAt ??= DateTimeOffset.UtcNow;
            if (_lastSlideIndex != slide)
            {
                _slideStartedAt = DateTimeOffset.UtcNow;
                _lastSlideIndex = slide;
            }
            // The flag is true only when the view State reads 3; a failed read returns 1, so it
            // stays false.
            _blackScreen = slideShow is not null && SafeInt(() => slideShow.View.State, PpSlideShowRunning) == PpSlideShowBlackScreen;
        }
        else
        {
            _sessionStartedAt = null;
            _lastSlideIndex = 0;
            _blackScreen = false;
        }

        var now = DateTimeOffset.UtcNow;
        // Seconds are truncated, so a start 90.7 s ago gives 90. Math.Max keeps the value from
        // going negative if the clock moves backwards.
        var sessionSeconds = isInSlideshow && _sessionStartedAt.HasValue
            ? Math.Max(0, (int)(now - _sessionStartedAt.Value).TotalSeconds)
            : 0;
        var slideSeconds = isInSlideshow
            ? Math.Max(0, (int)(now - _slideStartedAt).TotalSeconds)
            : 0;
        var status = isInSlideshow
            ? _blackScreen ? "PowerPoint com tela preta ativa." : "PowerPoint em slideshow."
            : "PowerPoint vinculado, aguardando slideshow.";

        // The key string changes with title, slide, count, slideshow or black-screen status, but
        // not with the timers.
        return new PresentationState(
            SourceType,
            "PowerPoint",
            activeTitle,
            slide,
            count,
            isInSlideshow,
            _blackScreen,
            status,
            "ready",
            sessionSeconds,
            slideSeconds,
            $"{SourceType}:{activeTitle}:{slide}:{count}:{isInSlideshow}:{_blackScreen}",
            ActionIds.InitialCommands,
            now)
        {
            SpeakerNotes = ReadSpeakerNotes(presentation, slide)
        };
    }

    private PresentationState BuildDisconnectedState(string status)
    {
        // The key includes Unix seconds, so it changes every second while disconnected.
        return new PresentationState(
            SourceType,
            "PowerPoint",
            string.IsNullOrWhiteSpace(_targetPresentationName) ? "Nenhuma apresentacao vinculada" : _targetPresentationName,
            0,
            0,
            false,
            false,
            status,
            "disconnected",
            0,
            0,
            $"{SourceType}:disconnected:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
            ActionIds.InitialCommands,
            DateTimeOffset.UtcNow);
    }

    private dynamic EnsureSlideShowRunning(dynamic app)
    {
        // Reusing a running show keeps a second show from starting.
        dynamic? existing = FindSlideShow(app, _targetPresentationName);
        if (existing is not null)
        {
            return existing;
        }

        dynamic? presentation = FindPresentation(app, _targetPresentationName);
        if (presentation is null)
        {
            throw new InvalidOperationException("A apresentacao vinculada nao foi encontrada no PowerPoint.");
        }
        dynamic settings = presentation.SlideShowSettings;
        ApplyOutputMonitor(settings);
        dynamic window = settings.Run();
        // The short pause gives the program time to register the new show. If the lookup still
        // misses, the window returned by Run is used.
        Thread.Sleep(250);
        dynamic? running = FindSlideShow(app, _targetPresentationName) ?? window;
        if (running is null)
        {
            throw new InvalidOperationException("Nao foi possivel iniciar o slideshow do PowerPoint.");
        }
        return running;
    }
}
