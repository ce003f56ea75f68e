/*
 * Produces preview image bytes for slides of a running PowerPoint instance, chosen either relative
 * to the current show position or by explicit slide number. Both methods hold the shared _sync
 * lock, attach to the active application, and prefer a slide show whose presentation matches
 * _targetPresentationName, otherwise falling back to FindPresentation. Rendering goes through
 * BuildPreviewBytesLocked. COM, IO and other errors are turned into a labelled placeholder image
 * from BuildPlaceholderPreview instead of propagating.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    public Task<byte[]> GetPreviewAsync(PreviewSlot slot, int targetWidth, CancellationToken cancellationToken)
    {
        // The lock spans lookup and rendering, since BuildPreviewBytesLocked is meant to run while
        // it is held.
        lock (_sync)
        {
            try
            {
                dynamic application = ComRuntime.GetActiveObject(PowerPointProgId);
                // A slide show is searched for only when a target name is set; otherwise
                // FindPresentation receives the blank name.
                dynamic? slideShow = string.IsNullOrWhiteSpace(_targetPresentationName)
                    ? null
                    : FindSlideShow(application, _targetPresentationName!);
                dynamic? presentation = slideShow is null
                    ? FindPresentation(application, _targetPresentationName)
                    : slideShow.Presentation;

                if (presentation is null)
                {
                    return Task.FromResult(BuildPlaceholderPreview(slot, "PowerPoint sem preview", targetWidth));
                }

                // With no running show, or if reading the position fails, position 1 is assumed.
                int currentIndex = slideShow is null ? 1 : SafeInt(() => slideShow.View.CurrentShowPosition, 1);
                int slideCount = SafeInt(() => presentation.Slides.Count, 0);
                // Next is current plus one, so position 4 gives slide 5, and that number is passed
                // on as is.
                int slideIndex = slot == PreviewSlot.Current ? currentIndex : currentIndex + 1;
                return Task.FromResult(BuildPreviewBytesLocked(presentation, slideIndex, targetWidth, slot));
            }
            catch (COMException)
            {
                // Each failure kind gets its own message, and the specific catches must precede
                // the general Exception catch.
                return Task.FromResult(BuildPlaceholderPreview(slot, "PowerPoint bloqueou o preview", targetWidth));
            }
            catch (IOException)
            {
                return Task.FromResult(BuildPlaceholderPreview(slot, "Arquivo de preview em uso", targetWidth));
            }
            catch (Exception)
            {
                return Task.FromResult(BuildPlaceholderPreview(slot, "Preview indisponivel", targetWidth));
            }
        }
    }

    /// <summary>
    /// Uses the same lookup as the slot overload, but renders the caller's slide number and labels
    /// every result, placeholders included, as the current slot.
    /// </summary>
    public Task<byte[]> GetPreviewAsync(int presentationIndex, int targetWidth, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            try
            {
                dynamic application = ComRuntime.GetActiveObject(PowerPointProgId);
                dynamic? slideShow = string.IsNullOrWhiteSpace(_targetPresentationName)
                    ? null
                    : FindSlideShow(application, _targetPresentationName!);
                dynamic? presentation = slideShow is null
                    ? FindPresentation(application, _targetPresentationName)
                    : slideShow.Presentation;
                if (presentation is null)
                {
                    return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, "PowerPoint sem preview", targetWidth));
                }

                return Task.FromResult(BuildPreviewBytesLocked(presentation, presentationIndex, targetWidth, PreviewSlot.Current));
            }
            catch (COMException)
            {
                return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, "PowerPoint bloqueou o preview", targetWidth));
            }
            catch (IOException)
            {
                return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, "Arquivo de preview em uso", targetWidth));
            }
            catch (Exception)
            {
                return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, "Preview indisponivel", targetWidth));
            }
        }
    }
}
