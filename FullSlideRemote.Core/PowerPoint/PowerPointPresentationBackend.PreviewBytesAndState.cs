/*
 * Builds slide preview images and reports slideshow state for a running presentation program
 * reached through COM. A preview request checks the slide range, then tries the in-memory cache,
 * then the persisted copy, and only then exports the slide and converts it to WebP. A fresh export
 * fills both caches. State building attaches to the active application instance and falls back to
 * a disconnected state on any failure.
 */
using System.Text.Json;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    private byte[] BuildPreviewBytesLocked(
        dynamic presentation,
        int slideIndex,
        int targetWidth,
        PreviewSlot slot)
    {
        var slideCount = SafeInt(() => presentation.Slides.Count, 0);
        // Slide indexes are 1-based, so a count of 0 sends every index to the placeholder.
        if (slideIndex < 1 || slideIndex > slideCount)
        {
            return BuildPlaceholderPreview(slot, "Sem proximo slide", targetWidth);
        }

        // The normalized width drives the key, the lookups, the export and the storage, so every
        // cache layer agrees on one size.
        var normalizedWidth = LightweightPreviewRenderer.NormalizePreviewWidth(targetWidth);
        string cacheKey = BuildPreviewCacheKey(presentation, slideIndex, normalizedWidth);
        if (_previewCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        string presentationCacheId = BuildPresentationCacheId(presentation);
        if (LightweightPreviewRenderer.TryReadPersistent(presentationCacheId, slideIndex, normalizedWidth, out byte[] persistedBytes))
        {
            // A persisted hit is copied into memory so the next request skips the disk read.
            CachePreviewLocked(cacheKey, persistedBytes);
            return persistedBytes;
        }

        var previewSource = ExportSlidePreview(presentation, slideIndex, normalizedWidth);
        var bytes = LightweightPreviewRenderer.ToWebp(previewSource, normalizedWidth);
        CachePreviewLocked(cacheKey, bytes);
        LightweightPreviewRenderer.WritePersistent(presentationCacheId, slideIndex, normalizedWidth, bytes);
        return bytes;
    }

    private PresentationState BuildStateLocked()
    {
        try
        {
            object app = ComRuntime.GetActiveObject(PowerPointProgId);
            // With no target name set, no presentation is searched for and null is passed on.
            dynamic? presentation = string.IsNullOrWhiteSpace(_targetPresentationName)
                ? null
                : FindSlideShow(app, _targetPresentationName);
            return BuildStateLocked(app, presentation);
        }
        catch
        {
            // Any exception in the block above becomes this disconnected state instead of
            // propagating.
            return BuildDisconnectedState("PowerPoint nao esta aberto.");
        }
    }
}
