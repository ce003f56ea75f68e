/*
 * Reads the presentation program's open presentations and its slide show windows into one list
 * keyed by presentation name, then sorts it. The slide show pass runs second, so its entries
 * replace the plain ones.
 */
using System.Collections.Concurrent;
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    public IReadOnlyList<PresentationTarget> ListTargets()
    {
        lock (_sync)
        {
            try
            {
                dynamic app = ComRuntime.GetActiveObject(PowerPointProgId);
                // The keys ignore case, so names that differ only in letter case become one entry
                // and the later one wins.
                var targets = new Dictionary<string, PresentationTarget>(StringComparer.OrdinalIgnoreCase);

                foreach (dynamic presentation in EnumerateComCollection(app.Presentations))
                {
                    string presentationName = Convert.ToString(presentation.Name) ?? string.Empty;
                    // Entries with blank names are skipped because they cannot serve as keys.
                    if (string.IsNullOrWhiteSpace(presentationName))
                    {
                        continue;
                    }

                    targets[presentationName] = new PresentationTarget(
                        presentationName,
                        presentationName,
                        false,
                        TryGetPresentationLocation(presentation));
                }

                // Because this loop runs after the presentation loop, a presentation with a
                // running show, such as "Deck", first stored as inactive, is overwritten with
                // SlideShowActive true.
                foreach (dynamic window in EnumerateComCollection(app.SlideShowWindows))
                {
                    string presentationName = TryGetPresentationName(window);
                    if (string.IsNullOrWhiteSpace(presentationName))
                    {
                        continue;
                    }

                    targets[presentationName] = new PresentationTarget(
                        presentationName,
                        presentationName,
                        true,
                        TryGetSlideShowPresentationLocation(window));
                }

                // Sorting a bool in descending order puts true, the active shows, first.
                return targets.Values
                    .OrderByDescending(target => target.SlideShowActive)
                    .ThenBy(target => target.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                // Any failure, including failing to get the running program, yields an empty list
                // rather than a partial one.
                return [];
            }
        }
    }
}
