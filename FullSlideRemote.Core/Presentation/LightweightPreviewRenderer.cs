/*
 * Turns slide images into small WebP previews at one of two fixed sizes and keeps encoded previews
 * on disk per presentation. A presentation's identity is hashed into a directory name, each slide
 * and width becomes one file, and every write trims that directory to the ten most recently used
 * files. Reads and writes never throw: any failure just means a cache miss or a skipped store.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace FullSlideRemote.Core.Presentation;

public static class LightweightPreviewRenderer
{
    public const int PreviewWidth = 480;
    public const int PreviewHeight = 270;
    public const int WebpQuality = 60;
    public const int HdPreviewWidth = 1600;
    public const int HdWebpQuality = 82;
    public const int MaxCachedSlides = 10;

    /// <summary>
    /// Only two sizes exist: any request of 1000 or more becomes 1600 and everything else becomes
    /// 480, so 1200 gives 1600 and 800 gives 480.
    /// </summary>
    public static int NormalizePreviewWidth(int targetWidth)
        => targetWidth >= 1000 ? HdPreviewWidth : PreviewWidth;

    /// <summary>
    /// Height is width × 9/16 after normalizing again: 480 gives 270 and 1600 gives 900.
    /// </summary>
    public static int PreviewHeightForWidth(int width)
        => Math.Max(1, (int)Math.Round(NormalizePreviewWidth(width) * 9d / 16d));

    /// <summary>
    /// 480-wide previews encode at quality 60 and 1600-wide ones at 82.
    /// </summary>
    public static int WebpQualityForWidth(int width)
        => NormalizePreviewWidth(width) >= 1000 ? HdWebpQuality : WebpQuality;

    public static byte[] ToWebp(byte[] sourceBytes, int targetWidth = PreviewWidth)
    {
        var width = NormalizePreviewWidth(targetWidth);
        var height = PreviewHeightForWidth(width);

        using var image = Image.Load<Rgba32>(sourceBytes);
        // Pad keeps the source aspect ratio and fills the leftover area with the dark colour, so a
        // 4:3 slide gets side bars instead of being stretched.
        image.Mutate(context => context.Resize(new ResizeOptions
        {
            Size = new Size(width, height),
            Mode = ResizeMode.Pad,
            PadColor = Color.ParseHex("#111827")
        }));
        using var output = new MemoryStream();
        image.SaveAsWebp(output, CreateEncoder(width));
        return output.ToArray();
    }

    /// <summary>
    /// Produces a plain solid-colour frame at 480×270 with the standard quality.
    /// </summary>
    public static byte[] BuildPlaceholder(string title, string message)
    {
        using var image = new Image<Rgba32>(PreviewWidth, PreviewHeight, (Rgba32)Color.ParseHex("#171d25"));
        return ToWebp(image);

        static byte[] ToWebp(Image<Rgba32> source)
        {
            using var output = new MemoryStream();
            source.SaveAsWebp(output, CreateEncoder(PreviewWidth));
            return output.ToArray();
        }
    }

    /// <summary>
    /// Checks the RIFF container header: bytes 0–3 must read "RIFF" and bytes 8–11 "WEBP"; bytes
    /// 4–7 hold a size and are not checked.
    /// </summary>
    public static bool IsWebp(byte[] bytes)
        => bytes.Length >= 12
           && bytes[0] == 'R'
           && bytes[1] == 'I'
           && bytes[2] == 'F'
           && bytes[3] == 'F'
           && bytes[8] == 'W'
           && bytes[9] == 'E'
           && bytes[10] == 'B'
           && bytes[11] == 'P';

    /// <summary>
    /// SHA-256 of the UTF-8 identity as lowercase hex always gives a 64-character name that is safe
    /// as a directory.
    /// </summary>
    public static string BuildPresentationCacheId(string sourceIdentity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sourceIdentity));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Returns false with an empty array for a missing file, a read error or content that is not
    /// WebP.
    /// </summary>
    public static bool TryReadPersistent(string presentationCacheId, int slideIndex, int targetWidth, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        var path = GetCacheFilePath(presentationCacheId, slideIndex, targetWidth);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            bytes = File.ReadAllBytes(path);
            if (!IsWebp(bytes))
            {
                bytes = Array.Empty<byte>();
                return false;
            }

            // Bumping the access time marks the file as recently used, so TrimPersistent keeps it.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            return true;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    public static void WritePersistent(string presentationCacheId, int slideIndex, int targetWidth, byte[] bytes)
    {
        // Non-WebP input is dropped, so the cache only ever holds data that passes IsWebp.
        if (!IsWebp(bytes))
        {
            return;
        }

        try
        {
            var directory = GetCacheDirectory(presentationCacheId);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(GetCacheFilePath(presentationCacheId, slideIndex, targetWidth), bytes);
            // Trimming after each write keeps the directory near MaxCachedSlides files without a
            // separate cleanup pass.
            TrimPersistent(directory);
        }
        catch
        {
            // Cache e otimizacao best-effort; falha de disco nao pode bloquear slides.
        }
    }

    /// <summary>
    /// The normalized width is in the name, so both sizes of a slide can coexist, for example
    /// slide_3_480.webp and slide_3_1600.webp.
    /// </summary>
    private static string GetCacheFilePath(string presentationCacheId, int slideIndex, int targetWidth)
        => Path.Combine(
            GetCacheDirectory(presentationCacheId),
            $"slide_{slideIndex}_{NormalizePreviewWidth(targetWidth)}.webp");

    private static string GetCacheDirectory(string presentationCacheId)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FullSlideRemote",
            "cache",
            presentationCacheId);

    /// <summary>
    /// Keeps the ten newest files by access time, with write time breaking ties, and deletes the
    /// rest. Both widths count toward the same limit. ToList takes a snapshot before any file is
    /// deleted.
    /// </summary>
    private static void TrimPersistent(string directory)
    {
        foreach (var file in new DirectoryInfo(directory)
                     .EnumerateFiles("slide_*.webp")
                     .OrderByDescending(file => file.LastAccessTimeUtc)
                     .ThenByDescending(file => file.LastWriteTimeUtc)
                     .ToList()
                     .Skip(MaxCachedSlides))
        {
            try
            {
                file.Delete();
            }
            catch
            {
            }
        }
    }

    private static WebpEncoder CreateEncoder(int targetWidth)
        => new()
        {
            Quality = WebpQualityForWidth(targetWidth),
        };
}
