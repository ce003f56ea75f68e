/*
 * Drives a running PowerPoint slideshow through late-bound COM objects and turns each remote
 * command into a short status string. The Try and Safe helpers catch every exception and return an
 * empty string or a fallback, so reading a name, folder or count never throws. The flag fields
 * decide which way each toggle goes.
 */
using FullSlideRemote.Core.Presentation;
using Microsoft.Win32;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    /// <summary>
    /// Changed only by ToggleBlackScreen and ExecuteStop, so a screen state changed any other way
    /// is not seen here.
    /// </summary>
    private bool _blackScreen;
    private DateTimeOffset? _sessionStartedAt;
    private bool _mediaPaused;
    private static string TryGetPresentationName(dynamic slideShow)
    {
        try
        {
            return Convert.ToString(slideShow.Presentation.Name) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string TryGetPresentationLocation(dynamic presentation)
    {
        try
        {
            var fullName = Convert.ToString(presentation.FullName) ?? string.Empty;
            // A null result, as for a root path, becomes an empty string.
            var directory = Path.GetDirectoryName(fullName);
            return directory ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string TryGetSlideShowPresentationLocation(dynamic slideShow)
    {
        try
        {
            return TryGetPresentationLocation(slideShow.Presentation);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A failure in the factory or in the conversion yields the fallback.
    /// </summary>
    private static int SafeInt(Func<dynamic?> valueFactory, int fallback)
    {
        try
        {
            return Convert.ToInt32(valueFactory());
        }
        catch
        {
            return fallback;
        }
    }


    private static string ExecuteViewCommand(Action command, string message)
    {
        command();
        return message;
    }

    private string ExecuteStop(dynamic view)
    {
        view.Exit();
        // Clearing these means the next session starts without a start time and with the screen
        // shown.
        _sessionStartedAt = null;
        _blackScreen = false;
        return "Slideshow do PowerPoint encerrado.";
    }

    private static string GoToSlide(dynamic view, dynamic presentation, int? slideNumber)
    {
        if (slideNumber is null) return "Informe o numero do slide.";
        var total = SafeInt(() => presentation.Slides.Count, 1);
        // With 12 slides, a request for 40 goes to 12 and 0 goes to 1; if the count can't be read,
        // the fallback of 1 sends every request to slide 1.
        var target = Math.Clamp(slideNumber.Value, 1, Math.Max(1, total));
        view.GotoSlide(target);
        return $"Slide {target} enviado.";
    }

    private string ToggleMediaPlayback(dynamic view)
    {
        try
        {
            // If there is no player, the catch below returns the not-found message and the flag is
            // left unchanged.
            var player = view.Player(1);
            if (_mediaPaused)
            {
                player.Play();
                _mediaPaused = false;
                return "Midia retomada no PowerPoint.";
            }

            player.Pause();
            _mediaPaused = true;
            return "Midia pausada no PowerPoint.";
        }
        catch
        {
            return "PowerPoint nao encontrou uma midia ativa para pausar/retomar.";
        }
    }

    private static string ToggleVolumeMute()
    {
        return "Controle de volume/mute direto ainda nao esta disponivel pelo PowerPoint.";
    }

    private string ToggleBlackScreen(dynamic view)
    {
        // The toggle direction comes from this flag, not from reading view.State.
        if (_blackScreen)
        {
            view.State = PpSlideShowRunning;
            _blackScreen = false;
            return "Tela preta desativada.";
        }

        view.State = PpSlideShowBlackScreen;
        _blackScreen = true;
        return "Tela preta ativada.";
    }
}
