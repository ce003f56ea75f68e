/*
 * Reads a slide's speaker notes through late-bound COM calls, cleaning each notes shape and
 * dropping blank, slide-number-only and default placeholder texts before merging them. Keeps at
 * most ten preview images in a case-insensitive cache. Maps operator cue action ids to short
 * Portuguese confirmation messages, and builds labelled placeholder previews for the current or
 * next slide.
 */
using System.Runtime.InteropServices;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Presentation;

namespace FullSlideRemote.Core.PowerPoint;

public sealed partial class PowerPointPresentationBackend : IPresentationBackend
{
    private readonly object _sync = new();
    private string _targetPresentationName = string.Empty;
    private DateTimeOffset _slideStartedAt = DateTimeOffset.UtcNow;
    private readonly Dictionary<string, byte[]> _previewCache = new(StringComparer.OrdinalIgnoreCase);

    private static string ReadSpeakerNotes(dynamic presentation, int slideIndex)
    {
        try
        {
            var total = SafeInt(() => presentation.Slides.Count, 0);
            // Slide indexes are 1-based, as in PowerPoint's COM collections, so an out-of-range
            // index returns empty text instead of throwing.
            if (slideIndex < 1 || slideIndex > total)
            {
                return string.Empty;
            }

            dynamic slide = presentation.Slides.Item(slideIndex);
            dynamic shapes = slide.NotesPage.Shapes;
            var shapeCount = SafeInt(() => shapes.Count, 0);
            if (shapeCount <= 0)
            {
                return string.Empty;
            }

            var texts = new List<string>();
            // Shape indexes also start at 1, so the loop runs from 1 through shapeCount inclusive.
            for (var index = 1; index <= shapeCount; index++)
            {
                var text = SafeString(() => shapes.Item(index).TextFrame.TextRange.Text, string.Empty);
                text = NormalizeSpeakerNoteText(text);
                if (IsUsefulSpeakerNoteText(text, slideIndex))
                {
                    texts.Add(text);
                }
            }

            // Repeated texts are dropped ignoring case, keeping the first one. Blocks are
            // separated by a blank line, and the result is cut to 6000 characters, so a
            // 6500-character merge keeps its first 6000.
            var merged = string.Join("\n\n", texts.Distinct(StringComparer.OrdinalIgnoreCase)).Trim();
            return merged.Length <= 6000 ? merged : merged[..6000];
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string NormalizeSpeakerNoteText(string text)
    {
        // CRLF and lone CR become LF, every line is trimmed, and empty lines are dropped. For
        // example, " a \r\n\r\nb " becomes "a" and "b" on separate lines joined by
        // Environment.NewLine.
        return string.Join(
            Environment.NewLine,
            text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0))
            .Trim();
    }

    private static bool IsUsefulSpeakerNoteText(string text, int slideIndex)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Rejects a shape holding only the slide number, such as "7" on slide 7; "07" also parses
        // to 7.
        if (text.Length <= 3 && int.TryParse(text, out var value) && value == slideIndex)
        {
            return false;
        }

        // Rejects PowerPoint's default notes placeholder text in English and Portuguese.
        return !text.Equals("Click to add notes", StringComparison.OrdinalIgnoreCase) &&
               !text.Equals("Clique para adicionar notas", StringComparison.OrdinalIgnoreCase) &&
               !text.Equals("Clique para adicionar anotacoes", StringComparison.OrdinalIgnoreCase) &&
               !text.Equals("Clique para adicionar anotações", StringComparison.OrdinalIgnoreCase);
    }

    private void CachePreviewLocked(string key, byte[] bytes)
    {
        // Replacing an existing key while the cache is full still evicts one entry, so the cache
        // never holds more than ten.
        if (_previewCache.Count >= 10)
        {
            _previewCache.Remove(_previewCache.Keys.First());
        }

        _previewCache[key] = bytes;
    }

    private void ClearPreviewCacheLocked()
    {
        _previewCache.Clear();
    }

    private static bool IsOperatorCue(string? actionId)
    {
        return actionId is "fundo_musical" or "cue_entrada" or "cue_video" or "encerrar_musica" or "mensagem_operador";
    }

    private static string BuildOperatorCueMessage(RemoteActionRequest request)
    {
        // For mensagem_operador, non-blank text is trimmed and included in the message; a blank
        // message falls to the generic alert. The id is trimmed and lower-cased as in ExecuteAsync.
        return (request.ActionId ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "fundo_musical" => "Aviso de fundo musical enviado ao operador.",
            "cue_entrada" => "Aviso de entrada enviado ao operador.",
            "cue_video" => "Aviso de video enviado ao operador.",
            "encerrar_musica" => "Aviso para encerrar musica enviado ao operador.",
            "mensagem_operador" when !string.IsNullOrWhiteSpace(request.Message) => $"Alerta para operador do PC: {request.Message.Trim()}",
            "mensagem_operador" => "Alerta enviado ao operador do PC.",
            _ => "Aviso enviado ao operador."
        };
    }

    private static byte[] BuildPlaceholderPreview(PreviewSlot slot, string message, int targetWidth)
    {
        // Any slot other than Current is labelled as the next slide.
        var label = slot == PreviewSlot.Current ? "Slide atual" : "Proximo slide";
        return LightweightPreviewRenderer.BuildPlaceholder(label, message);
    }
}
