/*
 * Stand-in for PowerPoint, written from the calls of PowerPointPresentationBackend: one open
 * presentation, read from its .pptx file with the Open XML SDK (slides in show order, slide size in
 * points, each slide's notes shapes and whether it holds video or audio).
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace PowerPoint;

public sealed class Presentation
{
    private const double EmuPerPoint = 12700d;

    internal Presentation(Application application, string path)
    {
        FullName = path;
        Name = System.IO.Path.GetFileName(path);
        using var document = PresentationDocument.Open(path, false);
        var part = document.PresentationPart!;
        var size = part.Presentation!.SlideSize;
        PageSetup = new PageSetup((float)((size?.Cx?.Value ?? 12192000) / EmuPerPoint), (float)((size?.Cy?.Value ?? 6858000) / EmuPerPoint));
        var slides = part.Presentation.SlideIdList?.Elements<SlideId>()
            .Select(slideId => ReadSlide((SlidePart)part.GetPartById(slideId.RelationshipId!.Value!)))
            .ToList() ?? [];
        Slides = new Collection<Slide>(slides);
        SlideShowSettings = new SlideShowSettings(application, this);
    }

    public string Name { get; }

    public string FullName { get; }

    public Collection<Slide> Slides { get; }

    public PageSetup PageSetup { get; }

    public SlideShowSettings SlideShowSettings { get; }

    /// <summary>
    /// One notes shape per p:sp of the notes page; its paragraphs are joined with '\r', as
    /// PowerPoint's TextRange does.
    /// </summary>
    private static Slide ReadSlide(SlidePart slidePart)
    {
        var shapes = slidePart.NotesSlidePart?.NotesSlide?.Descendants<Shape>()
            .Select(shape => new NotesShape(new TextFrame(new TextRange(string.Join('\r', shape.Descendants<Drawing.Paragraph>().Select(paragraph => paragraph.InnerText))))))
            .ToList() ?? [];
        // Video and audio reach a slide as media data parts.
        return new Slide(new NotesPage(new Collection<NotesShape>(shapes)), slidePart.DataPartReferenceRelationships.Any());
    }
}

public sealed record PageSetup(float SlideWidth, float SlideHeight);

public sealed record NotesPage(Collection<NotesShape> Shapes);

public sealed record NotesShape(TextFrame TextFrame);

public sealed record TextFrame(TextRange TextRange);

public sealed record TextRange(string Text);
