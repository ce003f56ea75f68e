/*
 * Preview sizes and the disk cache that keeps ten files per presentation.
 */
using FullSlideRemote.Core.Presentation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FullSlideRemote.Core.Tests;

public sealed class LightweightPreviewRendererTests
{
    [Fact]
    public void PreviewsComeInTwoSizesPaddedToSixteenByNine()
    {
        // The source is 4:3 while both expected outputs are 16:9, so the output size comes from
        // the width asked for, not from the slide's shape.
        using var slide = new Image<Rgba32>(400, 300);
        using var source = new MemoryStream();
        slide.SaveAsPng(source);

        // The second argument is the asked width: 999 gives the 480×270 preview and 1000 the
        // 1600×900 one, so the switch between sizes lies between these two values.
        using var small = Image.Load(LightweightPreviewRenderer.ToWebp(source.ToArray(), 999));
        using var large = Image.Load(LightweightPreviewRenderer.ToWebp(source.ToArray(), 1000));

        Assert.Equal((480, 270), (small.Width, small.Height));
        Assert.Equal((1600, 900), (large.Width, large.Height));
        // Bytes that are no image make ImageSharp's format detection throw, and ToWebp lets that
        // exception out.
        Assert.Throws<UnknownImageFormatException>(() => LightweightPreviewRenderer.ToWebp([1, 2, 3]));
    }

    [Fact]
    public void PersistentCacheKeepsTheTenNewestFiles()
    {
        // A fresh GUID in the deck name gives each run its own cache directory.
        var cacheId = LightweightPreviewRenderer.BuildPresentationCacheId("deck-" + Guid.NewGuid());
        var preview = LightweightPreviewRenderer.BuildPlaceholder("Slide", "teste");

        // A raw three-byte entry for slide 1 goes in first, making it the oldest write.
        LightweightPreviewRenderer.WritePersistent(cacheId, 1, 480, [1, 2, 3]);
        for (var slide = 1; slide <= 12; slide++)
        {
            // A short pause gives each file its own timestamp, so "newest" is well defined.
            Thread.Sleep(20);
            LightweightPreviewRenderer.WritePersistent(cacheId, slide, 480, preview);
        }

        // The directory the cache is expected to use, under local application data.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FullSlideRemote", "cache", cacheId);
        // This check expects a run where local application data lies under HOME.
        Assert.StartsWith(Environment.GetEnvironmentVariable("HOME")!, directory);
        // Twelve slides were stored at width 480, yet only ten slide_*.webp files remain, so the
        // older ones are removed.
        Assert.Equal(10, Directory.GetFiles(directory, "slide_*.webp").Length);
        // Slide 12, written last, is kept and reads back byte for byte.
        Assert.True(LightweightPreviewRenderer.TryReadPersistent(cacheId, 12, 480, out var bytes));
        Assert.Equal(preview, bytes);
        // The width is part of the key: slide 12 was never stored at 1600, so that lookup misses.
        Assert.False(LightweightPreviewRenderer.TryReadPersistent(cacheId, 12, 1600, out _));
    }
}
