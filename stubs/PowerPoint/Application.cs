/*
 * Stand-in for PowerPoint, written from the calls of PowerPointPresentationBackend: off Windows
 * there is no COM, so ComRuntime hands the backend this class instead of the running program. It
 * "has open" the .pptx files listed in POWERPOINT_STANDIN_FILES (separated by Path.PathSeparator),
 * read for real with the Open XML SDK; a file taken off the list counts as closed, and so does its
 * show.
 */
namespace PowerPoint;

public sealed class Application
{
    private const string FilesVariable = "POWERPOINT_STANDIN_FILES";

    private readonly Dictionary<string, Presentation> _open = new(StringComparer.Ordinal);
    private readonly List<SlideShowWindow> _windows = [];

    public Collection<Presentation> Presentations => new(OpenPresentations());

    public Collection<SlideShowWindow> SlideShowWindows
    {
        get
        {
            OpenPresentations();
            return new(_windows);
        }
    }

    internal void AddWindow(SlideShowWindow window) => _windows.Add(window);

    internal void RemoveWindow(SlideShowWindow window) => _windows.Remove(window);

    private List<Presentation> OpenPresentations()
    {
        var listed = (Environment.GetEnvironmentVariable(FilesVariable) ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFullPath)
            .Distinct()
            .ToList();
        foreach (var closed in _open.Keys.Except(listed).ToList())
        {
            _open.Remove(closed);
        }

        foreach (var path in listed.Where(path => !_open.ContainsKey(path)))
        {
            _open[path] = new Presentation(this, path);
        }

        _windows.RemoveAll(window => !_open.ContainsValue(window.Presentation));
        return listed.Select(path => _open[path]).ToList();
    }
}

/// <summary>
/// A PowerPoint collection: Count and Item(index), counted from 1.
/// </summary>
public sealed class Collection<T>(IReadOnlyList<T> items)
{
    public int Count => items.Count;

    public T Item(int index) => items[index - 1];
}
