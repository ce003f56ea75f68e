/*
 * Builds the small preview shown for an uploaded file: images become a 480-wide WebP, and any
 * other type has no thumbnail.
 */
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.Remote;

public static class MediaThumbnailService
{
    public static byte[]? TryBuildThumbnail(string path, string contentType)
    {
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            return LightweightPreviewRenderer.ToWebp(File.ReadAllBytes(path), LightweightPreviewRenderer.PreviewWidth);
        }
        catch
        {
            return null;
        }
    }
}
