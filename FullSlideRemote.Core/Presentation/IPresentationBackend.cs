/*
 * Defines what every presentation source must offer: state reads, named actions and slide
 * previews. Two default members reduce the richer calls to the basic ones, so an implementation
 * needs only the core methods and can override the defaults.
 */
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Presentation;

public interface IPresentationBackend
{
    string SourceType { get; }

    Task<PresentationState> GetStateAsync(CancellationToken cancellationToken);

    Task<RemoteCommandResult> ExecuteAsync(string actionId, CancellationToken cancellationToken);

    /// <summary>
    /// The default forwards only ActionId; other request fields reach an implementation only if it
    /// overrides this overload.
    /// </summary>
    Task<RemoteCommandResult> ExecuteAsync(RemoteActionRequest request, CancellationToken cancellationToken)
        => ExecuteAsync(request.ActionId, cancellationToken);

    Task<byte[]> GetPreviewAsync(PreviewSlot slot, int targetWidth, CancellationToken cancellationToken);

    /// <summary>
    /// Resolves an absolute index against the live state. With CurrentIndex 3, index 3 maps to
    /// Current and 4 to Next, while 5 or 2 throw NotSupportedException. The state is fetched before
    /// the index &lt;= 0 check, so even a rejected index costs one state read.
    /// </summary>
    async Task<byte[]> GetPreviewAsync(int presentationIndex, int targetWidth, CancellationToken cancellationToken)
    {
        var state = await GetStateAsync(cancellationToken);
        if (presentationIndex <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(presentationIndex));
        }

        if (presentationIndex == state.CurrentIndex)
        {
            return await GetPreviewAsync(PreviewSlot.Current, targetWidth, cancellationToken);
        }

        if (presentationIndex == state.CurrentIndex + 1)
        {
            return await GetPreviewAsync(PreviewSlot.Next, targetWidth, cancellationToken);
        }

        throw new NotSupportedException("Esse backend nao suporta preview indexado.");
    }
}
