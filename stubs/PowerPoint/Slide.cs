/*
 * Stand-in for PowerPoint, written from the calls of PowerPointPresentationBackend: a slide that
 * exports as a blank JPEG of the asked size (the art is a placeholder) and has its notes page.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PowerPoint;

public sealed class Slide(NotesPage notesPage, bool hasMedia)
{
    public NotesPage NotesPage { get; } = notesPage;

    /// <summary>
    /// Only a slide that holds video or audio has a player.
    /// </summary>
    internal Player? MediaPlayer { get; } = hasMedia ? new Player() : null;

    public void Export(string fileName, string filterName, int scaleWidth, int scaleHeight)
    {
        using var image = new Image<Rgb24>(scaleWidth, scaleHeight, Color.White);
        image.SaveAsJpeg(fileName);
    }
}
