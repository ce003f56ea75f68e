/*
 * Carries one presentation's identity and show state and builds the label shown for it, which
 * ToString also returns.
 */
namespace FullSlideRemote.Core.Presentation;

public sealed record PresentationTarget(
    string Id,
    string Title,
    bool SlideShowActive,
    string Location = "")
{
    public string DisplayName
    {
        get
        {
            var status = SlideShowActive ? " - em exibicao" : string.Empty;
            // Whitespace-only locations count as absent, so no empty parentheses are appended.
            if (!string.IsNullOrWhiteSpace(Location))
            {
                return $"{Title}{status} ({Location})";
            }

            return Title + status;
        }
    }

    public override string ToString() => DisplayName;
}
