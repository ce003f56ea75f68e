/*
 * Limits /api/auth to five attempts per remote address in any 60-second window. A successful
 * authentication forgets the address.
 */
using System.Net;

namespace FullSlideRemote.Core.Remote;

public sealed class AuthAttemptTracker
{
    private const int MaxAttempts = 5;
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    private readonly object _sync = new();
    private readonly Dictionary<string, Queue<DateTimeOffset>> _attempts = new(StringComparer.Ordinal);

    /// <summary>
    /// Records the attempt when it is allowed. When refused, retryDelay is the time until the
    /// oldest attempt leaves the window.
    /// </summary>
    public bool CanAttempt(IPAddress? remoteAddress, out TimeSpan retryDelay)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_sync)
        {
            var key = remoteAddress?.ToString() ?? string.Empty;
            if (!_attempts.TryGetValue(key, out var attempts))
            {
                attempts = new Queue<DateTimeOffset>();
                _attempts[key] = attempts;
            }

            while (attempts.Count > 0 && now - attempts.Peek() >= Window)
            {
                attempts.Dequeue();
            }

            if (attempts.Count >= MaxAttempts)
            {
                retryDelay = attempts.Peek() + Window - now;
                return false;
            }

            attempts.Enqueue(now);
            retryDelay = TimeSpan.Zero;
            return true;
        }
    }

    public void RegisterSuccess(IPAddress? remoteAddress)
    {
        lock (_sync)
        {
            _attempts.Remove(remoteAddress?.ToString() ?? string.Empty);
        }
    }
}
