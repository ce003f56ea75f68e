/*
 * Holds the active presentation source behind a lock, so readers of Current always see a whole
 * reference while SetCurrent swaps it. Callers that kept an earlier reference go on using that old
 * backend.
 */
namespace FullSlideRemote.Core.Presentation;

/// <summary>
/// Provider com backend trocavel em runtime.
/// Permite manter rotas/endpoints sem reiniciar o host.
/// </summary>
public sealed class MutablePresentationBackendProvider : IPresentationBackendProvider
{
    private readonly object _sync = new();
    private IPresentationBackend _current;

    public MutablePresentationBackendProvider(IPresentationBackend initialBackend)
    {
        _current = initialBackend;
    }

    public IPresentationBackend Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    public void SetCurrent(IPresentationBackend backend)
    {
        lock (_sync)
        {
            _current = backend;
        }
    }
}
