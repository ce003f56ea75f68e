/*
 * Binds the backend to one open presentation, records the output monitor rectangle, and reports
 * state and runs actions, all under the shared _sync lock. BindTarget accepts only a name that
 * ListTargets currently reports, compared ignoring case.
 */
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    public bool BindTarget(string presentationName)
    {
        lock (_sync)
        {
            var normalizedName = (presentationName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            // For example, " Deck.pptx " is trimmed to "Deck.pptx" and matches a target id
            // "deck.pptx".
            if (!ListTargets().Any(target => string.Equals(target.Id, normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            _targetPresentationName = normalizedName;
            ClearPreviewCacheLocked();
            return true;
        }
    }

    public bool BindFirstAvailableTarget()
    {
        var candidate = ListTargets().FirstOrDefault();
        // BindTarget lists the targets again, so a target that disappears in between makes this
        // return false.
        return candidate is not null && BindTarget(candidate.Id);
    }

    public void SetOutputMonitorBounds(int left, int top, int width, int height)
    {
        // Screen index 0 is used when none is given.
        SetOutputMonitorBounds(0, left, top, width, height);
    }

    public void SetOutputMonitorBounds(int screenIndex, int left, int top, int width, int height)
    {
        lock (_sync)
        {
            // A zero or negative size, such as width 0, clears the recorded screen.
            _outputScreen = width > 0 && height > 0
                ? (screenIndex, left, top, width, height)
                : null;
        }
    }

    public Task<PresentationState> GetStateAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(BuildStateLocked());
        }
    }

    public Task<RemoteCommandResult> ExecuteAsync(string actionId, CancellationToken cancellationToken)
    {
        // The action is wrapped with both extra request arguments left null.
        return ExecuteAsync(new RemoteActionRequest(actionId, null, null), cancellationToken);
    }
}
