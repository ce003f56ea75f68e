/*
 * Reports this backend's source type and the name of the presentation it targets, and keeps
 * per-session state for driving a running PowerPoint slideshow.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend
    : IPresentationBackend
{
    private const string PowerPointProgId =
        "PowerPoint.Application";

    private const int PpSlideShowBlackScreen = 3;
    private const int PpSlideShowRunning = 1;
    private const int PpShowTypeSpeaker = 1;

    public string SourceType => "powerpoint";

    public string CurrentTargetName
    {
        get
        {
            // The getter takes the same _sync lock as any code that changes the name under it, so
            // a reader never sees a half-finished change.
            lock (_sync)
            {
                return _targetPresentationName;
            }
        }
    }
}
