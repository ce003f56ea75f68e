/*
 * Sends a remote action to a running PowerPoint slide show through late-bound COM and returns a
 * result that carries the presentation state. ExecuteAsync does all its work under the _sync lock.
 * It normalizes the action id and answers operator cues without touching PowerPoint. It binds a
 * target presentation on first use, then either starts the show or passes the action to a helper
 * on the slide show view. Exceptions raised inside the try become failed results with a
 * disconnected state, and every path returns an already completed task.
 */
using System.Runtime.InteropServices;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    public Task<RemoteCommandResult> ExecuteAsync(RemoteActionRequest request, CancellationToken cancellationToken)
    {
        // The token is discarded because the work runs synchronously under the lock, so
        // cancellation is never observed.
        _ = cancellationToken;

        lock (_sync)
        {
            // A null id becomes empty, and trimming plus lowercasing makes " Proximo " match
            // "proximo".
            var action = (request.ActionId ?? string.Empty).Trim().ToLowerInvariant();
            if (IsOperatorCue(action))
            {
                return Task.FromResult(
                    new RemoteCommandResult(true, BuildOperatorCueMessage(request), BuildStateLocked()));
            }

            try
            {
                // Binding is tried only while no target name is stored, so once a target is bound,
                // later calls reuse that name.
                if (string.IsNullOrWhiteSpace(_targetPresentationName) && !BindFirstAvailableTarget())
                {
                    var disconnected = BuildDisconnectedState("Nenhuma apresentacao do PowerPoint encontrada.");
                    return Task.FromResult(new RemoteCommandResult(false, disconnected.StatusText, disconnected));
                }

                dynamic application = ComRuntime.GetActiveObject(PowerPointProgId);
                // The target can be null when the presentation has no running show, which is why
                // "iniciar" is handled before the null check.
                dynamic target = FindSlideShow(application, _targetPresentationName!);

                if (action == "iniciar")
                {
                    target = EnsureSlideShowRunning(application);
                    _blackScreen = false;
                    // The ??= keeps the first session start across repeated starts, while the
                    // slide timer restarts every time.
                    _sessionStartedAt ??= DateTimeOffset.UtcNow;
                    _slideStartedAt = DateTimeOffset.UtcNow;
                    return Task.FromResult(new RemoteCommandResult(true, "Slideshow do PowerPoint iniciado.", BuildStateLocked(application, target)));
                }

                if (target == null)
                {
                    return Task.FromResult(new RemoteCommandResult(false, "Inicie o slideshow do PowerPoint primeiro.", BuildStateLocked(application, null)));
                }

                dynamic view = target.View;
                string message;

                switch (action)
                {
                    case "anterior":
                        message = ExecuteViewCommand(() => view.Previous(), "Slide anterior enviado.");
                        break;

                    case "proximo":
                        message = ExecuteViewCommand(() => view.Next(), "Proximo slide enviado.");
                        break;

                    case "primeiro":
                        message = ExecuteViewCommand(() => view.First(), "Primeiro slide enviado.");
                        break;

                    case "ultimo":
                        message = ExecuteViewCommand(() => view.Last(), "Ultimo slide enviado.");
                        break;

                    case "ir_slide":
                        message = GoToSlide(view, target.Presentation, request.SlideNumber);
                        break;

                    case "pausar_retomar_midia":
                        message = ToggleMediaPlayback(view);
                        break;

                    case "volume_mute":
                        message = ToggleVolumeMute();
                        break;

                    case "encerrar":
                        message = ExecuteStop(view);
                        break;

                    case "tela_preta":
                        message = ToggleBlackScreen(view);
                        break;

                    // An unknown action leaves the message empty, and the check below turns that
                    // into an unsupported-action failure, as it does for any helper that returns a
                    // blank message.
                    default:
                        message = string.Empty;
                        break;
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    return Task.FromResult(new RemoteCommandResult(false, $"Acao nao suportada: {request.ActionId}", BuildStateLocked(application, target)));
                }

                // The parameterless overload builds the state after the command has run instead of
                // reusing the earlier application and target, which commands such as "encerrar"
                // may have changed.
                return Task.FromResult(new RemoteCommandResult(true, message, BuildStateLocked()));
            }
            catch (COMException ex)
            {
                // COM failures, such as PowerPoint not running when GetActiveObject is called, are
                // reported as a disconnected state rather than thrown.
                var disconnected = BuildDisconnectedState($"Falha ao acessar o PowerPoint: {ex.Message}");
                return Task.FromResult(new RemoteCommandResult(false, disconnected.StatusText, disconnected));
            }
            catch (Exception ex)
            {
                // Any other failure is reported the same way, with a different message prefix.
                var disconnected = BuildDisconnectedState($"Falha ao controlar o PowerPoint: {ex.Message}");
                return Task.FromResult(new RemoteCommandResult(false, disconnected.StatusText, disconnected));
            }
        }
    }
}
