/*
 * Renders one slide of a late-bound presentation object to JPEG bytes by exporting to a temporary
 * file and reading it back, and derives cache keys and ids from an identity string of the file
 * path plus its last-write ticks, so a saved edit yields new keys.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    private static byte[] ExportSlidePreview(dynamic presentation, int slideIndex, int targetWidth)
    {
        // Width is clamped to 320–1600, and height keeps the slide's aspect ratio; e.g. a request
        // of 2000 on a 960×540 slide becomes 1600×900.
        var width = Math.Clamp(targetWidth, 320, 1600);
        var slideWidth = SafeInt(() => presentation.PageSetup.SlideWidth, 1280);
        var slideHeight = SafeInt(() => presentation.PageSetup.SlideHeight, 720);
        // Both Max(…, 1) guards stop a zero dimension from dividing by zero or producing a
        // zero-height export.
        var height = Math.Max(1, (int)(width * (double)Math.Max(slideHeight, 1) / Math.Max(slideWidth, 1)));
        // The process id, thread id and slide index in the name keep concurrent exports from
        // sharing one temp file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"fullslide_powerpoint_preview_{Environment.ProcessId}_{Thread.CurrentThread.ManagedThreadId}_{slideIndex}.jpg");
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        presentation.Slides.Item(slideIndex).Export(tempPath, "JPG", width, height);
        var bytes = File.ReadAllBytes(tempPath);
        File.Delete(tempPath);
        return bytes;
    }

    private static string BuildPreviewCacheKey(dynamic presentation, int slideIndex, int targetWidth)
    {
        var normalizedWidth = LightweightPreviewRenderer.NormalizePreviewWidth(targetWidth);
        var quality = LightweightPreviewRenderer.WebpQualityForWidth(normalizedWidth);
        return $"{BuildPresentationIdentity(presentation)}:{slideIndex}:{normalizedWidth}:webp{quality}";
    }

    private static string BuildPresentationCacheId(dynamic presentation)
    {
        var identity = BuildPresentationIdentity(presentation);
        return LightweightPreviewRenderer.BuildPresentationCacheId(identity);
    }

    private static string BuildPresentationIdentity(dynamic presentation)
    {
        var fullPath = SafeString(() => presentation.FullName, SafeString(() => presentation.Name, "PowerPoint"));
        // A path that is not on disk contributes 0 ticks.
        var modifiedAtUtcTicks = File.Exists(fullPath) ? File.GetLastWriteTimeUtc(fullPath).Ticks : 0L;
        return $"{fullPath}:{modifiedAtUtcTicks}:powerpoint:webp";
    }

    private static string SafeString(Func<dynamic> valueFactory, string fallback)
    {
        try
        {
            // Any exception or a null result yields the fallback.
            return Convert.ToString(valueFactory()) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
