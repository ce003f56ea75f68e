/*
 * Hands callers the presentation backend in use, through one read-only property.
 */
namespace FullSlideRemote.Core.Presentation;

public interface IPresentationBackendProvider
{
    IPresentationBackend Current { get; }
}
