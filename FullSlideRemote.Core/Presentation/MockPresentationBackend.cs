/*
 * Simulates a presentation source for testing: ten slides, start and stop, black screen, slide
 * jumps and operator alerts, all in memory. Every public call takes one lock, changes state
 * through the helper methods ending in Locked, and returns a fresh state snapshot built under that
 * same lock. Previews are always generated placeholders.
 */
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Presentation;

public sealed class MockPresentationBackend : IPresentationBackend
{
    /// <summary>
    /// Guards every mutable field. Methods ending in Locked assume the caller already holds this
    /// lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// A 1-based slide position that stays between 1 and _totalCount.
    /// </summary>
    private int _currentIndex = 1;
    private readonly int _totalCount = 10;
    private bool _running;
    private bool _blackScreen;
    /// <summary>
    /// Stays null until the first start; StopLocked clears it.
    /// </summary>
    private DateTimeOffset? _sessionStartedAt;
    private DateTimeOffset _slideStartedAt = DateTimeOffset.UtcNow;
    private DateTimeOffset _updatedAt = DateTimeOffset.UtcNow;

    public string SourceType => "mock";

    public Task<PresentationState> GetStateAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(BuildStateLocked());
        }
    }

    public Task<RemoteCommandResult> ExecuteAsync(string actionId, CancellationToken cancellationToken)
        => ExecuteAsync(new RemoteActionRequest(actionId), cancellationToken);

    public Task<RemoteCommandResult> ExecuteAsync(RemoteActionRequest request, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Trimming and lower-casing make " Proximo " match "proximo"; a null ActionId becomes
            // empty and falls through to the unsupported branch.
            var normalized = (request.ActionId ?? string.Empty).Trim().ToLowerInvariant();
            // Unknown actions yield an empty string, which marks failure below. "ir_slide" without
            // a number still counts as success and returns a prompt message.
            var message = normalized switch
            {
                "iniciar" => StartLocked(),
                "encerrar" => StopLocked(),
                "proximo" => NextLocked(),
                "anterior" => PreviousLocked(),
                "primeiro" => MoveToLocked(1, "Primeiro slide selecionado."),
                "ultimo" => MoveToLocked(_totalCount, "Ultimo slide selecionado."),
                "tela_preta" => ToggleBlackScreenLocked(),
                "ir_slide" => MoveToRequestedSlideLocked(request.SlideNumber),
                "pausar_retomar_midia" => "Midia pausada/retomada no simulador.",
                "volume_mute" => "Mute alternado no simulador.",
                "fundo_musical" => "Aviso de fundo musical enviado ao operador.",
                "cue_entrada" => "Aviso de entrada enviado ao operador.",
                "cue_video" => "Aviso de video enviado ao operador.",
                "encerrar_musica" => "Aviso para encerrar musica enviado ao operador.",
                "mensagem_operador" => string.IsNullOrWhiteSpace(request.Message)
                    ? "Alerta enviado ao operador do PC."
                    : $"Alerta para operador do PC: {request.Message.Trim()}",
                _ => string.Empty,
            };

            if (string.IsNullOrWhiteSpace(message))
            {
                return Task.FromResult(new RemoteCommandResult(false, $"Acao nao suportada: {request.ActionId}", BuildStateLocked()));
            }

            // _updatedAt moves only on success, so rejected actions leave the timestamp unchanged.
            _updatedAt = DateTimeOffset.UtcNow;
            return Task.FromResult(new RemoteCommandResult(true, message, BuildStateLocked()));
        }
    }

    public Task<byte[]> GetPreviewAsync(PreviewSlot slot, int targetWidth, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Next stops at the last slide: on slide 10 of 10, both slots show slide 10.
            var slideIndex = slot == PreviewSlot.Current
                ? _currentIndex
                : Math.Min(_currentIndex + 1, _totalCount);
            return Task.FromResult(BuildPreviewBytes(
                slideIndex,
                targetWidth,
                slot == PreviewSlot.Current ? "Slide atual" : "Proximo slide"));
        }
    }

    /// <summary>
    /// Overrides the interface default and clamps instead of throwing: 0 becomes 1 and 15 becomes
    /// 10.
    /// </summary>
    public Task<byte[]> GetPreviewAsync(int presentationIndex, int targetWidth, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var slideIndex = Math.Clamp(presentationIndex, 1, _totalCount);
            return Task.FromResult(BuildPreviewBytes(slideIndex, targetWidth, $"Slide {slideIndex}"));
        }
    }

    private byte[] BuildPreviewBytes(int slideIndex, int targetWidth, string title)
    {
        var message = $"slide {slideIndex} de {_totalCount}";
        return LightweightPreviewRenderer.BuildPlaceholder(title, message);
    }

    private string StartLocked()
    {
        _running = true;
        _blackScreen = false;
        // ??= keeps the first start time when "iniciar" is sent again, so the session clock keeps
        // counting.
        _sessionStartedAt ??= DateTimeOffset.UtcNow;
        _slideStartedAt = DateTimeOffset.UtcNow;
        return "Apresentacao simulada iniciada.";
    }

    private string StopLocked()
    {
        _running = false;
        _blackScreen = false;
        // Stopping keeps the current slide; a later start resumes from it with a new session
        // clock.
        _sessionStartedAt = null;
        return "Apresentacao simulada encerrada.";
    }

    private string NextLocked()
    {
        if (_currentIndex < _totalCount)
        {
            _currentIndex++;
            _slideStartedAt = DateTimeOffset.UtcNow;
        }

        // On slide 9, next moves to 10 and returns the last-slide message. Repeating it leaves the
        // index at 10 and returns the same text.
        return _currentIndex == _totalCount ? "Ultimo slide selecionado." : $"Slide {_currentIndex} selecionado.";
    }

    private string PreviousLocked()
    {
        if (_currentIndex > 1)
        {
            _currentIndex--;
            _slideStartedAt = DateTimeOffset.UtcNow;
        }

        return _currentIndex == 1 ? "Primeiro slide selecionado." : $"Slide {_currentIndex} selecionado.";
    }

    private string MoveToLocked(int slideIndex, string message)
    {
        // The slide timer resets only when the index actually changes, so selecting the current
        // slide keeps its elapsed time.
        var target = Math.Clamp(slideIndex, 1, _totalCount);
        if (_currentIndex != target)
        {
            _currentIndex = target;
            _slideStartedAt = DateTimeOffset.UtcNow;
        }

        return message;
    }

    private string MoveToRequestedSlideLocked(int? slideNumber)
    {
        if (!slideNumber.HasValue)
        {
            return "Informe o numero do slide.";
        }

        var target = Math.Clamp(slideNumber.Value, 1, _totalCount);
        return MoveToLocked(target, $"Slide {target} selecionado.");
    }

    private string ToggleBlackScreenLocked()
    {
        _blackScreen = !_blackScreen;
        return _blackScreen ? "Tela preta ativada." : "Tela preta desativada.";
    }

    private PresentationState BuildStateLocked()
    {
        var now = DateTimeOffset.UtcNow;
        // Timers report zero while stopped. Math.Max stops a backward clock step from giving
        // negative seconds.
        var totalSeconds = _running && _sessionStartedAt.HasValue
            ? Math.Max(0, (int)(now - _sessionStartedAt.Value).TotalSeconds)
            : 0;
        var slideSeconds = _running
            ? Math.Max(0, (int)(now - _slideStartedAt).TotalSeconds)
            : 0;
        var status = _running
            ? _blackScreen ? "Apresentacao simulada com tela preta." : "Apresentacao simulada em execucao."
            : "Apresentacao simulada pronta.";

        return new PresentationState(
            SourceType,
            "Simulador",
            "Apresentacao de teste",
            _currentIndex,
            _totalCount,
            _running,
            _blackScreen,
            status,
            "ready",
            totalSeconds,
            slideSeconds,
            $"{SourceType}:Apresentacao de teste:{_currentIndex}:{_totalCount}:{_running}:{_blackScreen}",
            ActionIds.InitialCommands,
            _updatedAt);
    }
}
