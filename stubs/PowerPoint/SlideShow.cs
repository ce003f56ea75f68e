/*
 * Stand-in for PowerPoint, written from the calls of PowerPointPresentationBackend: the show
 * settings, a running show window and its view. Every move stays within the slides; State 1 is
 * running and 3 is a black screen.
 */
using System.Runtime.InteropServices;

namespace PowerPoint;

public sealed class SlideShowSettings(Application application, Presentation presentation)
{
    public int ShowType { get; set; }

    public bool ShowPresenterView { get; set; } = true;

    public float Left { get; set; }

    public float Top { get; set; }

    public float Width { get; set; }

    public float Height { get; set; }

    public int Screen { get; set; }

    public SlideShowWindow Run()
    {
        var window = new SlideShowWindow(application, presentation);
        application.AddWindow(window);
        return window;
    }
}

public sealed class SlideShowWindow
{
    internal SlideShowWindow(Application application, Presentation presentation)
    {
        Presentation = presentation;
        View = new SlideShowView(application, this);
    }

    public Presentation Presentation { get; }

    public SlideShowView View { get; }
}

public sealed class SlideShowView(Application application, SlideShowWindow window)
{
    public int CurrentShowPosition { get; private set; } = 1;

    public int State { get; set; } = 1;

    public void Next() => GotoSlide(CurrentShowPosition + 1);

    public void Previous() => GotoSlide(CurrentShowPosition - 1);

    public void First() => GotoSlide(1);

    public void Last() => GotoSlide(window.Presentation.Slides.Count);

    public void GotoSlide(int index)
        => CurrentShowPosition = Math.Clamp(index, 1, Math.Max(1, window.Presentation.Slides.Count));

    public void Exit() => application.RemoveWindow(window);

    /// <summary>
    /// On a slide without video or audio the call fails, as it does in PowerPoint.
    /// </summary>
    public Player Player(int shapeId)
        => window.Presentation.Slides.Item(CurrentShowPosition).MediaPlayer
           ?? throw new COMException("Nenhuma midia neste slide.");
}

public sealed class Player
{
    internal bool Playing { get; private set; } = true;

    public void Play() => Playing = true;

    public void Pause() => Playing = false;
}
