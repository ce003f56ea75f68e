/*
 * Names the two preview slots: the current slide (0) and the next slide (1).
 */
namespace FullSlideRemote.Core.Protocol;

public enum PreviewSlot
{
    Current = 0,
    Next = 1
}
