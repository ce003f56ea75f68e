/*
 * Applies the chosen output screen to slide-show settings, and finds an open presentation or
 * running show window whose name matches a given file name, ignoring letter case. Both lookups
 * walk the late-bound collections through EnumerateComCollection. ApplyOutputMonitor reads the
 * shared _outputScreen and does nothing while it is unset.
 */
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    /// <summary>
    /// Screen index and bounds for the show. Null means no monitor was chosen, so the settings are
    /// left as they are.
    /// </summary>
    private (int DeviceIndex, int Left, int Top, int Width, int Height)? _outputScreen;

    /// <summary>
    /// Each group of assignments has its own try, so a group the host rejects is skipped and the
    /// later groups still run.
    /// </summary>
    private void ApplyOutputMonitor(dynamic slideShowSettings)
    {
        if (slideShowSettings is null)
        {
            return;
        }

        if (_outputScreen is null)
        {
            return;
        }

        // Present as a full-screen speaker show and disable presenter view so output stays in the configured monitor.
        try
        {
            slideShowSettings.ShowType = PpShowTypeSpeaker;
            slideShowSettings.ShowPresenterView = false;
        }
        catch
        {
        }

        // Ensure the show window uses the target monitor bounds.
        try
        {
            slideShowSettings.Left = _outputScreen.Value.Left;
            slideShowSettings.Top = _outputScreen.Value.Top;
            slideShowSettings.Width = _outputScreen.Value.Width;
            slideShowSettings.Height = _outputScreen.Value.Height;
        }
        catch
        {
        }

        // PowerPoint's Screen parameter is typically 1-based.
        try
        {
            // For example, DeviceIndex 0 is sent as Screen 1.
            slideShowSettings.Screen = _outputScreen.Value.DeviceIndex + 1;
        }
        catch
        {
        }
    }

    private static dynamic? FindPresentation(dynamic app, string presentationName)
    {
        if (string.IsNullOrWhiteSpace(presentationName))
        {
            return null;
        }

        foreach (var presentation in EnumerateComCollection(app.Presentations))
        {
            // A null Name becomes empty, which never matches because blank names already returned
            // null.
            var name = Convert.ToString(presentation.Name) ?? string.Empty;
            if (string.Equals(name, presentationName, StringComparison.OrdinalIgnoreCase))
            {
                return presentation;
            }
        }

        return null;
    }

    private static dynamic? FindSlideShow(dynamic app, string presentationName)
    {
        if (string.IsNullOrWhiteSpace(presentationName))
        {
            return null;
        }

        foreach (var window in EnumerateComCollection(app.SlideShowWindows))
        {
            var presentation = TryGetPresentationName(window);
            // The first matching window is returned and later ones are ignored.
            if (string.Equals(presentation, presentationName, StringComparison.OrdinalIgnoreCase))
            {
                return window;
            }
        }

        return null;
    }

    private static IEnumerable<dynamic> EnumerateComCollection(dynamic collection)
    {
        // Items are fetched lazily by 1-based index; a count of 3 yields Item(1), Item(2) and
        // Item(3).
        var count = SafeInt(() => collection.Count, 0);
        for (var index = 1; index <= count; index++)
        {
            yield return collection.Item(index);
        }
    }
}
