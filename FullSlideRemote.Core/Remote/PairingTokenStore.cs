/*
 * Keeps the pairing requests and the tokens issued in one server session, behind one lock. A new
 * device waits as a pending request until the PC approves or rejects it; an approved device gets
 * its token again without a new prompt. A request left pending for more than two minutes expires.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;

namespace FullSlideRemote.Core.Remote;

public sealed record PairingRequestSnapshot(
    string Id,
    string DeviceId,
    string DeviceName,
    string RemoteAddress,
    DateTimeOffset RequestedAt);

/// <summary>
/// Status is "approved", "pending", "rejected" or "expired"; Token is set only when approved.
/// </summary>
public sealed record PairingAuthenticationResult(
    string Status,
    string? Token,
    string Message,
    string? RequestId,
    string DeviceName);

public sealed class PairingTokenStore
{
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);

    private readonly object _sync = new();
    private readonly Dictionary<string, PairingEntry> _requests = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tokensByDevice = new(StringComparer.Ordinal);

    public PairingAuthenticationResult BeginAuthentication(string deviceId, string? deviceName, IPAddress? remoteAddress)
    {
        deviceId ??= string.Empty;
        var name = string.IsNullOrWhiteSpace(deviceName) ? "Celular" : deviceName.Trim();
        lock (_sync)
        {
            if (_tokensByDevice.TryGetValue(deviceId, out var token))
            {
                return new PairingAuthenticationResult("approved", token, "Conexao aprovada.", null, name);
            }

            // A device that is still waiting keeps its request, so repeated taps raise no new prompt.
            var waiting = _requests.Values.FirstOrDefault(entry => entry.Status == "pending" && entry.Snapshot.DeviceId == deviceId && !IsExpired(entry));
            if (waiting is null)
            {
                var snapshot = new PairingRequestSnapshot(NewSecret(16), deviceId, name, remoteAddress?.ToString() ?? string.Empty, DateTimeOffset.UtcNow);
                waiting = new PairingEntry(snapshot);
                _requests[snapshot.Id] = waiting;
            }

            return BuildResult(waiting);
        }
    }

    public PairingAuthenticationResult GetAuthenticationStatus(string requestId)
    {
        lock (_sync)
        {
            if (!_requests.TryGetValue(requestId ?? string.Empty, out var entry) || (entry.Status == "pending" && IsExpired(entry)))
            {
                return new PairingAuthenticationResult("expired", null, "Solicitacao expirada. Tente conectar novamente.", requestId, string.Empty);
            }

            return BuildResult(entry);
        }
    }

    public PairingRequestSnapshot? GetPendingRequest(string requestId)
    {
        lock (_sync)
        {
            return TryGetPendingLocked(requestId, out var entry) ? entry.Snapshot : null;
        }
    }

    public bool ApproveRequest(string requestId, out PairingRequestSnapshot? request)
    {
        lock (_sync)
        {
            if (!TryGetPendingLocked(requestId, out var entry))
            {
                request = null;
                return false;
            }

            entry.Status = "approved";
            entry.Token = NewSecret(32);
            _tokensByDevice[entry.Snapshot.DeviceId] = entry.Token;
            request = entry.Snapshot;
            return true;
        }
    }

    public bool RejectRequest(string requestId, out PairingRequestSnapshot? request)
    {
        lock (_sync)
        {
            if (!TryGetPendingLocked(requestId, out var entry))
            {
                request = null;
                return false;
            }

            entry.Status = "rejected";
            request = entry.Snapshot;
            return true;
        }
    }

    /// <summary>
    /// Accepts only "Bearer &lt;token&gt;" with a token issued in this session; the scheme ignores case.
    /// </summary>
    public bool IsValid(string? authorizationHeader)
    {
        const string scheme = "Bearer ";
        if (authorizationHeader is null || !authorizationHeader.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var token = authorizationHeader[scheme.Length..].Trim();
        lock (_sync)
        {
            return _tokensByDevice.ContainsValue(token);
        }
    }

    public void Reset() => Clear();

    public void Clear()
    {
        lock (_sync)
        {
            _requests.Clear();
            _tokensByDevice.Clear();
        }
    }

    private bool TryGetPendingLocked(string requestId, out PairingEntry entry)
        => _requests.TryGetValue(requestId ?? string.Empty, out entry!) && entry.Status == "pending" && !IsExpired(entry);

    private static bool IsExpired(PairingEntry entry)
        => DateTimeOffset.UtcNow - entry.Snapshot.RequestedAt > PendingLifetime;

    private static PairingAuthenticationResult BuildResult(PairingEntry entry)
    {
        var message = entry.Status switch
        {
            "approved" => "Conexao aprovada.",
            "rejected" => "Conexao recusada no PC.",
            _ => "Aguardando aprovacao no PC."
        };
        return new PairingAuthenticationResult(entry.Status, entry.Token, message, entry.Snapshot.Id, entry.Snapshot.DeviceName);
    }

    /// <summary>
    /// Base64url text of random bytes: 16 bytes for request ids, 32 (256 bits) for tokens.
    /// </summary>
    private static string NewSecret(int byteCount)
        => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(byteCount));

    private sealed class PairingEntry(PairingRequestSnapshot snapshot)
    {
        public PairingRequestSnapshot Snapshot { get; } = snapshot;
        public string Status { get; set; } = "pending";
        public string? Token { get; set; }
    }
}
