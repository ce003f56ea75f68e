using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
}
