/*
 * Hosts a web server on the PC's local network that lets a paired phone drive the current
 * presentation backend and manage uploaded media files. StartAsync builds the Kestrel app, maps
 * the HTTP endpoints and a /ws WebSocket channel, and then starts a LAN discovery announcer.
 * StopAsync takes these down again and resets all pairing state. A phone gets a token through
 * PairingTokenStore, where its request stays pending until the PC calls ApprovePairingRequest or
 * RejectPairingRequest. Every other endpoint checks that token. Actions run on the provider's
 * current backend, and successful results are pushed to every realtime connection, followed a
 * little later by a preview of the next slide.
 */
namespace FullSlideRemote.Core.Remote;

using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

/// <summary>
/// Runs at most one web host at a time. _sync guards _host, _info, _discoveryAnnouncer and
/// _mediaPlaybackState. The connection and reminder dictionaries are concurrent collections and are
/// used without that lock.
/// </summary>
public sealed class RemoteServerService : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for realtime messages.
    /// WhenWritingNull drops null members, so a presentation_state message carries no media fields
    /// and a media_playback message carries no presentation fields.
    /// </summary>
    private static readonly JsonSerializerOptions RealtimeJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Minimum gap between repeated approval events for the same pending request while the phone
    /// keeps polling its status; RaisePairingApprovalRequested applies it.
    /// </summary>
    private static readonly TimeSpan PairingReminderInterval = TimeSpan.FromSeconds(4);

    private const string ProductName = "FullSlide Remote - PPT, PDF e Fotos";
    private const string ProductVersion = "0.2.9";
    /// <summary>
    /// 1024 × 1024 × 1024 = 1,073,741,824 bytes. StartAsync applies this to both Kestrel's request
    /// body limit and the multipart body limit, so an upload up to this size passes both checks.
    /// </summary>
    private const long MaxUploadBytes = 1024L * 1024L * 1024L;

    private readonly IPresentationBackendProvider _backendProvider;
    private readonly IHostMonitorSettingsController? _monitorSettingsController;
    private readonly Func<string, CancellationToken, Task>? _beforeActionExecution;
    /// <summary>
    /// Holds pending pairing requests and the tokens issued for them. StartAsync resets it and
    /// StopAsync clears it, so tokens never outlive a server session.
    /// </summary>
    private readonly PairingTokenStore _tokens = new();
    /// <summary>
    /// Per-remote-address limiter for /api/auth attempts; a successful authentication is reported
    /// back to it.
    /// </summary>
    private readonly AuthAttemptTracker _authAttempts = new();
    /// <summary>
    /// Open WebSocket clients keyed by a GUID string. Entries are added by /ws and removed when
    /// that socket ends, when a broadcast send to them fails, or on stop.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RealtimeConnection> _realtimeConnections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last approval event for each pending request id; approve and reject remove the
    /// entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _pairingReminderTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Bumped with Interlocked each time a presentation state goes out. A queued next-slide preview
    /// compares its own number against this value and discards itself once newer state has been
    /// sent.
    /// </summary>
    private long _previewGenerationVersion;

    private IHost? _host;
    private LanDiscoveryAnnouncer? _discoveryAnnouncer;
    /// <summary>
    /// Stopped state: not running, with an empty URL and pairing payload and port 0; StopAsync
    /// restores the same values.
    /// </summary>
    private RemoteServerInfo _info = new(false, string.Empty, string.Empty, 0, "");
    /// <summary>
    /// Idle playback state; TryDeleteStoredMediaFile restores these same values when the file that
    /// is playing gets deleted.
    /// </summary>
    private MediaPlaybackState _mediaPlaybackState = new(false, string.Empty, string.Empty, string.Empty, false, false, 0d, 0d, 100, 0);

    /// <summary>
    /// Wraps a single backend in a provider, so the rest of the class always reads the backend
    /// through _backendProvider.Current.
    /// </summary>
    public RemoteServerService(IPresentationBackend backend)
        : this(new MutablePresentationBackendProvider(backend))
    {
    }

    public RemoteServerService(IPresentationBackendProvider backendProvider)
        : this(backendProvider, null, null)
    {
    }

    public RemoteServerService(IPresentationBackendProvider backendProvider, IHostMonitorSettingsController? monitorSettingsController)
        : this(backendProvider, monitorSettingsController, null)
    {
    }

    /// <summary>
    /// When beforeActionExecution is given, it is awaited with the action id before every action
    /// from both the HTTP and the WebSocket path. An exception it throws stops that action from
    /// reaching the backend.
    /// </summary>
    public RemoteServerService(
        IPresentationBackendProvider backendProvider,
        IHostMonitorSettingsController? monitorSettingsController,
        Func<string, CancellationToken, Task>? beforeActionExecution)
    {
        _backendProvider = backendProvider;
        _monitorSettingsController = monitorSettingsController;
        _beforeActionExecution = beforeActionExecution;
    }

    /// <summary>
    /// All events are invoked synchronously on the thread that raised them. This is usually a
    /// Kestrel request thread or the caller of a public method.
    /// </summary>
    public event EventHandler<string>? LogReceived;
    public event EventHandler<RemoteServerInfo>? StatusChanged;
    public event EventHandler<OperatorCueEventArgs>? OperatorCueReceived;
    public event EventHandler<PairingApprovalRequestedEventArgs>? PairingApprovalRequested;
    public event EventHandler<MediaUploadedEventArgs>? MediaUploaded;
    /// <summary>
    /// Playback commands reach the host only through this event. The class relays them and learns
    /// the outcome only when the host calls UpdateMediaPlaybackState.
    /// </summary>
    public event EventHandler<MediaControlEventArgs>? MediaControlRequested;

    /// <summary>
    /// Read under the lock, so callers get the record that StartAsync or StopAsync last swapped in
    /// as a whole.
    /// </summary>
    public RemoteServerInfo CurrentInfo
    {
        get
        {
            lock (_sync)
            {
                return _info;
            }
        }
    }

    public MediaPlaybackState CurrentMediaPlaybackState
    {
        get
        {
            lock (_sync)
            {
                return _mediaPlaybackState;
            }
        }
    }

    /// <summary>
    /// Public views over the upload folder, also used by the PC side. Each call re-reads the disk.
    /// </summary>
    public IReadOnlyList<MediaFileItem> GetStoredMediaFiles()
        => ListMediaFiles();

    public string GetUploadFolder()
        => GetUploadRoot();

    public (MediaFileItem File, string Path)? GetStoredMediaFile(string fileId)
        => ResolveMediaFile(fileId);

    /// <summary>
    /// Resolves the id inside the upload folder. If that file is the one now playing, the host is
    /// first asked to stop it and the playback state is reset, which also broadcasts the reset, so
    /// phones stop showing a deleted file. An IO failure from File.Delete comes back as false with
    /// a message instead of an exception.
    /// </summary>
    public bool TryDeleteStoredMediaFile(string fileId, out string message)
    {
        var resolved = ResolveMediaFile(fileId);
        if (resolved is null)
        {
            message = "Arquivo nao encontrado no PC.";
            return false;
        }

        try
        {
            // The comparison ignores case, matching the case-insensitive way ResolveMediaFile
            // finds files.
            if (string.Equals(CurrentMediaPlaybackState.FileId, resolved.Value.File.Id, StringComparison.OrdinalIgnoreCase))
            {
                MediaControlRequested?.Invoke(this, new MediaControlEventArgs("stop", resolved.Value.File.Id, resolved.Value.File.FileName, resolved.Value.Path, resolved.Value.File.ContentType));
                UpdateMediaPlaybackState(new MediaPlaybackState(false, string.Empty, string.Empty, string.Empty, false, false, 0d, 0d, 100, 0));
            }

            File.Delete(resolved.Value.Path);
            message = "Arquivo removido do PC: " + resolved.Value.File.FileName;
            Log(message);
            return true;
        }
        catch (Exception ex)
        {
            message = "Falha ao apagar arquivo: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The new state is stored under the lock and then broadcast without waiting.
    /// BroadcastRealtimeAsync itself drops any connection whose send fails.
    /// </summary>
    public void UpdateMediaPlaybackState(MediaPlaybackState state)
    {
        lock (_sync)
        {
            _mediaPlaybackState = state;
        }

        _ = BroadcastMediaPlaybackAsync();
    }

    /// <summary>
    /// Lets the host push presentation changes made on the PC. With a null state, the state is
    /// fetched from the current backend. When no phone is connected, nothing is done.
    /// </summary>
    public Task PublishPresentationStateAsync(PresentationState? state = null, CancellationToken cancellationToken = default)
        => BroadcastPresentationStateAsync(state, cancellationToken);

    /// <summary>
    /// While a host exists, the call returns the current info and does nothing else.
    /// </summary>
    public async Task<RemoteServerInfo> StartAsync(CancellationToken cancellationToken = default)
    {
        // Starts run one at a time, so an overlapping start waits and then returns the info of the
        // host the first one built.
        await _startLock.WaitAsync(cancellationToken);
        try
        {
            lock (_sync)
            {
                if (_host is not null)
                {
                    return _info;
                }
            }

            // The bounds 8754 and 8774 are passed to PortFinder; the chosen port goes into both the
            // bind address and the advertised URL.
            var port = PortFinder.FindAvailablePort(8754, 8774);
            var hostIp = LocalNetwork.DiscoverLocalIpAddress();
            // Each new session drops earlier tokens and reminders, so phones must pair again after a
            // restart.
            _tokens.Reset();
            _pairingReminderTimes.Clear();

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseKestrel(static options =>
            {
                options.Limits.MaxRequestBodySize = MaxUploadBytes;
            });

            // Multipart parsing uses the same 1 GiB body limit. Each section's headers may use up to
            // 64 × 1024 = 65,536 bytes.
            builder.Services.Configure<FormOptions>(options =>
            {
                options.MultipartBodyLengthLimit = MaxUploadBytes;
                options.MultipartHeadersLengthLimit = 64 * 1024;
                options.ValueLengthLimit = int.MaxValue;
            });

            builder.Services.ConfigureHttpJsonOptions(static options =>
            {
                options.SerializerOptions.WriteIndented = false;
            });

            var app = builder.Build();
            // Binds to every IPv4 interface so other LAN devices can connect. The URL advertised to
            // phones uses the discovered LAN address instead of 0.0.0.0.
            app.Urls.Add($"http://0.0.0.0:{port}");
            // WebSocket support is added before MapEndpoints so /ws can see upgrade requests. The
            // 20-second keep-alive pings idle sockets.
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(20)
            });
            MapEndpoints(app);
            // Info is published only after the app is listening, so the QR payload and discovery never
            // point at a port that is not yet open.
            try
            {
                await app.StartAsync(cancellationToken);
            }
            catch
            {
                // An app that failed to start is released here, since no field holds it yet.
                await app.DisposeAsync();
                throw;
            }

            var url = $"http://{hostIp}:{port}";
            // PairingPayload.Build(url) produces the text that /api/pairing/qr turns into a QR image.
            var info = new RemoteServerInfo(true, url, "Aprovar no PC", port, PairingPayload.Build(url));
            // The announcer calls BuildDiscoveryAnnouncement on each send, so every announcement reads
            // the current info at that moment.
            var discoveryAnnouncer = new LanDiscoveryAnnouncer(BuildDiscoveryAnnouncement, Log);

            lock (_sync)
            {
                _host = app;
                _info = info;
                _discoveryAnnouncer = discoveryAnnouncer;
            }

            // Started only after _info is set, so even the first announcement carries the real URL and
            // port.
            discoveryAnnouncer.Start();
            Log("Controle remoto ativado.");
            Log("Anuncio LAN inicial enviado.");

            StatusChanged?.Invoke(this, info);
            return info;
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// Takes and clears all shared state in one locked step, so only one caller gets the host to
    /// stop and later reads already see the server as stopped. It then stops discovery, closes
    /// realtime sockets and finally stops the host.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        IHost? hostToStop;
        LanDiscoveryAnnouncer? discoveryAnnouncer;
        lock (_sync)
        {
            hostToStop = _host;
            discoveryAnnouncer = _discoveryAnnouncer;
            _host = null;
            _discoveryAnnouncer = null;
            _info = new RemoteServerInfo(false, string.Empty, string.Empty, 0, "");
            _tokens.Clear();
            _pairingReminderTimes.Clear();
        }

        if (discoveryAnnouncer is not null)
        {
            await discoveryAnnouncer.StopAsync();
        }

        // Snapshot and clear, then dispose. The /ws handler's finally block later tries to remove
        // its connection, finds nothing, and disposes it again.
        var realtimeConnections = _realtimeConnections.Values.ToArray();
        _realtimeConnections.Clear();
        foreach (var connection in realtimeConnections)
        {
            await connection.DisposeAsync();
        }

        if (hostToStop is not null)
        {
            await hostToStop.StopAsync(cancellationToken);
            hostToStop.Dispose();
            Log("Controle remoto desligado.");
        }

        // Raised on every call, even when nothing was running, with the stopped info.
        StatusChanged?.Invoke(this, CurrentInfo);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// Called from the PC side. The reminder entry is dropped here, and the phone learns the
    /// outcome on its next poll of /api/auth/request/{requestId}.
    /// </summary>
    public bool ApprovePairingRequest(string requestId, out PairingRequestSnapshot? request)
    {
        var approved = _tokens.ApproveRequest(requestId, out request);
        if (approved && request is not null)
        {
            _pairingReminderTimes.TryRemove(request.Id, out _);
            Log($"Conexao aprovada para {request.DeviceName}.");
        }

        return approved;
    }

    /// <summary>
    /// The same flow as approval. On its next poll the phone gets a 403 with status "rejected".
    /// </summary>
    public bool RejectPairingRequest(string requestId, out PairingRequestSnapshot? request)
    {
        var rejected = _tokens.RejectRequest(requestId, out request);
        if (rejected && request is not null)
        {
            _pairingReminderTimes.TryRemove(request.Id, out _);
            Log($"Conexao recusada para {request.DeviceName}.");
        }

        return rejected;
    }

    /// <summary>
    /// Registers every route on the app. The middleware added first runs for all requests,
    /// including /ws, so a request from outside the allowed network is stopped before any route or
    /// token check.
    /// </summary>
    private void MapEndpoints(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            // LanAccessPolicy decides which remote addresses count as local. Any other address
            // gets a 403 JSON body, and next() is never called.
            if (!LanAccessPolicy.IsAllowedRemote(context.Connection.RemoteIpAddress))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { ok = false, message = "Acesso permitido apenas pela rede local." });
                return;
            }

            await next();
        });

        // Needs no token, so a phone can check the host before pairing. It reports whether the
        // server is running and the current backend's source type.
        app.MapGet("/api/health", () => Results.Ok(new HealthResponse(
            true,
            CurrentInfo.IsRunning,
            ProductName,
            ProductVersion,
            Environment.MachineName,
            _backendProvider.Current.SourceType)));

        // Returns 404 while stopped, because the payload is then empty.
        app.MapGet("/api/pairing/qr", () =>
        {
            var payload = CurrentInfo.PairingPayload;
            if (string.IsNullOrWhiteSpace(payload))
            {
                return Results.NotFound();
            }

            return Results.File(QrCodeService.GeneratePng(payload), "image/png");
        });

        // First the per-address rate limit is checked, then PairingTokenStore decides the outcome.
        // A "pending" status returns 202 with a request id and raises the approval event at once.
        // Any other status returns 200 with the token and counts as a success for rate limiting.
        app.MapPost("/api/auth", (AuthRequest request, HttpContext context) =>
        {
            var remoteAddress = context.Connection.RemoteIpAddress;
            if (!_authAttempts.CanAttempt(remoteAddress, out var retryDelay))
            {
                Log($"Autenticacao bloqueada temporariamente para {remoteAddress}.");
                // The wait is rounded up to whole seconds and never shown below 1. For example,
                // 2.3 s becomes "Aguarde 3s." and 0.2 s becomes "Aguarde 1s.".
                return Results.Json(
                    new AuthResponse(false, string.Empty, $"Muitas tentativas. Aguarde {Math.Max(1, (int)Math.Ceiling(retryDelay.TotalSeconds))}s."),
                    statusCode: StatusCodes.Status429TooManyRequests);
            }

            var result = _tokens.BeginAuthentication(request.DeviceId, request.DeviceName, remoteAddress);
            if (result.Status == "pending")
            {
                var snapshot = _tokens.GetPendingRequest(result.RequestId!);
                if (snapshot is not null)
                {
                    // force makes the event fire even inside the reminder interval. Because no
                    // timestamp is stored here, the phone's first status poll raises the event
                    // again.
                    RaisePairingApprovalRequested(snapshot, force: true, updateReminderTime: false);
                }

                return Results.Json(
                    new AuthResponse(false, null, result.Message, result.Status, result.RequestId),
                    statusCode: StatusCodes.Status202Accepted);
            }

            _authAttempts.RegisterSuccess(remoteAddress);
            Log($"Celular autenticado: {result.DeviceName}.");
            return Results.Ok(new AuthResponse(true, result.Token, result.Message, result.Status, result.RequestId));
        });

        // Polled by the waiting phone without a token; the request id is its only key. While the
        // request is pending, each poll may re-raise the approval event, throttled by
        // PairingReminderInterval. Status maps to HTTP as follows: approved 200 with token,
        // pending 202, rejected 403, anything else 410.
        app.MapGet("/api/auth/request/{requestId}", (string requestId) =>
        {
            var result = _tokens.GetAuthenticationStatus(requestId);
            if (result.Status == "pending")
            {
                var snapshot = _tokens.GetPendingRequest(result.RequestId!);
                if (snapshot is not null)
                {
                    RaisePairingApprovalRequested(snapshot, force: false, updateReminderTime: true);
                }
            }

            return result.Status switch
            {
                "approved" => Results.Ok(new AuthResponse(true, result.Token, result.Message, result.Status, result.RequestId)),
                "pending" => Results.Json(new AuthResponse(false, null, result.Message, result.Status, result.RequestId), statusCode: StatusCodes.Status202Accepted),
                "rejected" => Results.Json(new AuthResponse(false, null, result.Message, result.Status, result.RequestId), statusCode: StatusCodes.Status403Forbidden),
                _ => Results.Json(new AuthResponse(false, null, result.Message, result.Status, result.RequestId), statusCode: StatusCodes.Status410Gone)
            };
        });

        // Map accepts any HTTP method. A request that is not a WebSocket upgrade gets 400, and a
        // missing or invalid token gets 401, both before the socket is accepted.
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            if (!IsAuthorized(context.Request))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The id is a GUID in "N" format: 32 hex digits with no dashes.
            var connection = new RealtimeConnection(Guid.NewGuid().ToString("N"), socket);
            _realtimeConnections[connection.Id] = connection;
            Log("Canal em tempo real conectado.");
            try
            {
                // The current presentation state and playback state are sent before the receive
                // loop starts, so a new client is up to date at once. The loop runs until the
                // client closes or the request is aborted.
                await SendPresentationStateAsync(connection, cancellationToken: context.RequestAborted);
                await SendMediaPlaybackAsync(connection, context.RequestAborted);
                await ReceiveRealtimeMessagesAsync(connection, context.RequestAborted);
            }
            finally
            {
                _realtimeConnections.TryRemove(connection.Id, out _);
                await connection.DisposeAsync();
                Log("Canal em tempo real desconectado.");
            }
        });

        // Returns the backend's raw state for clients that poll instead of using /ws.
        app.MapGet("/api/state", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            return Results.Ok(await _backendProvider.Current.GetStateAsync(cancellationToken));
        });

        // 404 when the host was built without a monitor settings controller.
        app.MapGet("/api/monitors", (HttpRequest request) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            return _monitorSettingsController is null
                ? Results.NotFound(new { ok = false, message = "Controle de monitores nao disponivel neste host." })
                : Results.Ok(_monitorSettingsController.GetMonitorSettings());
        });

        app.MapPut("/api/monitors", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            if (_monitorSettingsController is null)
            {
                return Results.NotFound(new { ok = false, message = "Controle de monitores nao disponivel neste host." });
            }

            // An empty JSON body becomes a request with every field null, which is passed to the
            // controller as is.
            var monitorRequest = await request.ReadFromJsonAsync<HostMonitorSettingsRequest>(cancellationToken)
                ?? new HostMonitorSettingsRequest(null, null, null);

            var settings = _monitorSettingsController.UpdateMonitorSettings(monitorRequest);
            // A log line is written only for the monitors the phone asked to change. It uses the
            // monitor's DisplayName from the returned settings and falls back to the device name
            // when none matches.
            if (!string.IsNullOrWhiteSpace(monitorRequest.PresentationMonitorDeviceName))
            {
                var displayName = settings.Monitors
                    .FirstOrDefault(monitor => string.Equals(monitor.DeviceName, settings.PresentationMonitorDeviceName, StringComparison.OrdinalIgnoreCase))
                    ?.DisplayName ?? settings.PresentationMonitorDeviceName;
                Log($"Monitor de apresentacao alterado pelo celular para {displayName}.");
            }

            if (!string.IsNullOrWhiteSpace(monitorRequest.MediaMonitorDeviceName))
            {
                var displayName = settings.Monitors
                    .FirstOrDefault(monitor => string.Equals(monitor.DeviceName, settings.MediaMonitorDeviceName, StringComparison.OrdinalIgnoreCase))
                    ?.DisplayName ?? settings.MediaMonitorDeviceName;
                Log($"Monitor de midia alterado pelo celular para {displayName}.");
            }

            return Results.Ok(settings);
        });

        // The HTTP twin of the realtime "action" message. The action id comes from the route, and
        // the optional JSON body may add a slide number and a message.
        app.MapPost("/api/action/{actionId}", async (
            string actionId,
            HttpRequest request,
            CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            var actionRequest = await BuildActionRequestAsync(actionId, request, cancellationToken);
            if (_beforeActionExecution is not null)
            {
                await _beforeActionExecution(actionRequest.ActionId, cancellationToken);
            }

            var result = await _backendProvider.Current.ExecuteAsync(actionRequest, cancellationToken);
            Log($"{actionId}: {result.Message}");
            RaiseOperatorCueIfNeeded(actionRequest, result);
            if (result.Ok)
            {
                // Only successful actions are broadcast. When result.State is null, the broadcast
                // fetches a fresh state from the backend. It goes to every phone, so this request
                // ending does not cancel it.
                await BroadcastPresentationStateAsync(result.State, CancellationToken.None);
            }
            return result.Ok ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Slot "current" or "next" (case and surrounding spaces ignored); any other slot gets 404.
        // The width comes from the ?w= query value.
        app.MapGet("/api/preview/{slot}", async (string slot, HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            if (!TryParsePreviewSlot(slot, out var previewSlot))
            {
                return Results.NotFound();
            }

            // A missing or non-numeric w falls back to 480.
            var targetWidth = ParsePreviewWidth(request.Query["w"]);
            var raw = await _backendProvider.Current.GetPreviewAsync(previewSlot, targetWidth, cancellationToken);
            // Backend bytes are converted to WebP. If conversion fails, a placeholder image is
            // returned instead of an error.
            var bytes = NormalizePreviewBytes(raw, targetWidth);
            var contentType = DetectPreviewContentType(bytes);
            return Results.File(bytes, contentType);
        });

        // The :int constraint sends non-integer indexes to routing's 404. Indexes of zero or below
        // get 400, and the upper bound is left to the backend.
        app.MapGet("/api/preview/index/{presentationIndex:int}", async (int presentationIndex, HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            if (presentationIndex <= 0)
            {
                return Results.BadRequest(new { ok = false, message = "Indice de preview invalido." });
            }

            var targetWidth = ParsePreviewWidth(request.Query["w"]);
            var raw = await _backendProvider.Current.GetPreviewAsync(presentationIndex, targetWidth, cancellationToken);
            var bytes = NormalizePreviewBytes(raw, targetWidth);
            var contentType = DetectPreviewContentType(bytes);
            return Results.File(bytes, contentType);
        });

        // Expects multipart/form-data. It takes the form field "file", or else the first file
        // sent. The file is saved before any event fires, so handlers always receive a path that
        // already exists.
        app.MapPost("/api/media/upload", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new MediaUploadResponse(false, "Envie o arquivo como multipart/form-data.", string.Empty, string.Empty, 0, string.Empty, string.Empty));
            }

            var form = await request.ReadFormAsync(cancellationToken);
            // A present but empty file counts as no file and gets 400.
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null || file.Length <= 0)
            {
                return Results.BadRequest(new MediaUploadResponse(false, "Nenhum arquivo recebido.", string.Empty, string.Empty, 0, string.Empty, string.Empty));
            }

            var savedPath = await SaveUploadedFileAsync(file, cancellationToken);
            var response = new MediaUploadResponse(
                true,
                "Midia recebida no PC: " + file.FileName,
                Path.GetFileName(savedPath),
                file.FileName,
                file.Length,
                string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                savedPath);

            // The size is logged in KB. For example, 1,536,000 bytes / 1024 = 1500, formatted with
            // no decimals.
            Log($"Midia recebida: {file.FileName} ({file.Length / 1024d:0} KB).");
            MediaUploaded?.Invoke(this, new MediaUploadedEventArgs(file.FileName, savedPath, response.ContentType, file.Length));
            OperatorCueReceived?.Invoke(this, new OperatorCueEventArgs("Midia recebida", "Arquivo pronto no PC: " + file.FileName));
            return Results.Ok(response);
        });

        app.MapGet("/api/media/files", (HttpRequest request) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            return Results.Ok(GetStoredMediaFiles());
        });

        // Every failure, including a file that exists but could not be deleted, comes back as 404
        // with the message from TryDeleteStoredMediaFile.
        app.MapDelete("/api/media/{fileId}", (string fileId, HttpRequest request) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            if (!TryDeleteStoredMediaFile(fileId, out var message))
            {
                return Results.NotFound(new MediaControlResponse(false, message));
            }

            return Results.Ok(new MediaControlResponse(true, message));
        });

        app.MapGet("/api/media/playback", (HttpRequest request) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            return Results.Ok(CurrentMediaPlaybackState);
        });

        // 404 when the id does not resolve or no thumbnail could be built. The content type is
        // sniffed from the bytes.
        app.MapGet("/api/media/thumbnail/{fileId}", (string fileId, HttpRequest request) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            var resolved = ResolveMediaFile(fileId);
            if (resolved is null)
            {
                return Results.NotFound();
            }

            var bytes = MediaThumbnailService.TryBuildThumbnail(resolved.Value.Path, resolved.Value.File.ContentType);
            if (bytes is null || bytes.Length == 0)
            {
                return Results.NotFound();
            }

            var contentType = DetectPreviewContentType(bytes);
            return Results.File(bytes, contentType);
        });

        // The command is trimmed and lower-cased. Commands in the list are relayed with the
        // FileId, position and volume exactly as sent, without checking the file. "play" must
        // resolve to a stored file and passes its full path. Any other command gets 400.
        app.MapPost("/api/media/control", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            // An empty JSON body becomes an empty command, which gets 400 below.
            var command = await request.ReadFromJsonAsync<MediaControlRequest>(cancellationToken)
                ?? new MediaControlRequest(string.Empty, null, null, null);

            var normalized = command.Command.Trim().ToLowerInvariant();
            if (normalized is "stop" or "seek" or "fadeout" or "pause_toggle" or "volume_up" or "volume_down" or "rotate_clockwise")
            {
                MediaControlRequested?.Invoke(this, new MediaControlEventArgs(
                    normalized,
                    command.FileId,
                    null,
                    null,
                    null,
                    command.PositionSeconds,
                    command.VolumePercent));
                // Only the listed commands reach this switch, so the default arm can only be
                // "seek".
                var mobileComment = normalized switch
                {
                    "stop" => "Midia parada pelo celular.",
                    "fadeout" => "Fade out solicitado pelo celular.",
                    "pause_toggle" => "Pause/retomar solicitado pelo celular.",
                    "volume_up" => "Volume + solicitado pelo celular.",
                    "volume_down" => "Volume - solicitado pelo celular.",
                    "rotate_clockwise" => "Rotacao solicitada pelo celular.",
                    _ => "Seek solicitado pelo celular."
                };
                Log(mobileComment);
                var pcComment = normalized switch
                {
                    "stop" => "Midia parada no PC.",
                    "fadeout" => "Fade out iniciado no PC.",
                    "pause_toggle" => "Pause/retomar enviado ao PC.",
                    "volume_up" => "Volume aumentado no PC.",
                    "volume_down" => "Volume reduzido no PC.",
                    "rotate_clockwise" => "Rotacao enviada ao PC.",
                    _ => "Posicao enviada ao PC."
                };
                // Success here means only that the event was raised; what the host then did is
                // reported through UpdateMediaPlaybackState.
                return Results.Ok(new MediaControlResponse(true, pcComment));
            }

            if (normalized != "play")
            {
                return Results.BadRequest(new MediaControlResponse(false, "Comando de midia nao suportado."));
            }

            var resolved = ResolveMediaFile(command.FileId);
            if (resolved is null)
            {
                return Results.NotFound(new MediaControlResponse(false, "Arquivo de midia nao encontrado no PC."));
            }

            // Only the play path sends the file name, full path and content type, because only it
            // resolves the file.
            MediaControlRequested?.Invoke(this, new MediaControlEventArgs("play", resolved.Value.File.Id, resolved.Value.File.FileName, resolved.Value.Path, resolved.Value.File.ContentType));
            Log($"Abertura solicitada: {resolved.Value.File.FileName}.");
            return Results.Ok(new MediaControlResponse(true, "Abrindo no PC: " + resolved.Value.File.FileName));
        });
    }

    /// <summary>
    /// Each message is built in a MemoryStream from 8 KB frames until EndOfMessage, so messages
    /// larger than 8192 bytes are put back together. Binary frames are read but not kept, so a
    /// message with no text frames has length 0 and is skipped. A Close frame ends the loop.
    /// Messages are handled one at a time, so the next one is not read until the previous action
    /// and its broadcast finish.
    /// </summary>
    private async Task ReceiveRealtimeMessagesAsync(RealtimeConnection connection, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        while (connection.Socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            using var payload = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    payload.Write(buffer, 0, result.Count);
                }
            } while (!result.EndOfMessage);

            if (payload.Length == 0)
            {
                continue;
            }

            payload.Position = 0;
            // Invalid JSON throws here. The throw ends the loop, and the /ws finally block removes
            // and disposes the connection.
            var message = await JsonSerializer.DeserializeAsync<RemoteRealtimeClientMessage>(payload, RealtimeJsonOptions, cancellationToken);
            if (message is null)
            {
                continue;
            }

            await HandleRealtimeMessageAsync(connection, message, cancellationToken);
        }
    }

    /// <summary>
    /// Only type "action" is accepted, and other types get an error message back. On success the
    /// sender gets a command_result first, then every connection, the sender included, gets the new
    /// presentation state.
    /// </summary>
    private async Task HandleRealtimeMessageAsync(RealtimeConnection connection, RemoteRealtimeClientMessage message, CancellationToken cancellationToken)
    {
        if (!string.Equals(message.Type, "action", StringComparison.OrdinalIgnoreCase))
        {
            await SendRealtimeErrorAsync(connection, "Mensagem em tempo real nao suportada.", cancellationToken);
            return;
        }

        if (string.IsNullOrWhiteSpace(message.ActionId))
        {
            await SendRealtimeErrorAsync(connection, "Comando sem actionId.", cancellationToken);
            return;
        }

        // SlideNumber and Message pass straight from the client message to the backend.
        var actionRequest = new RemoteActionRequest(message.ActionId, message.SlideNumber, message.Message);
        if (_beforeActionExecution is not null)
        {
            await _beforeActionExecution(actionRequest.ActionId, cancellationToken);
        }

        var result = await _backendProvider.Current.ExecuteAsync(actionRequest, cancellationToken);
        Log($"{message.ActionId}: {result.Message}");
        RaiseOperatorCueIfNeeded(actionRequest, result);
        await connection.SendAsync(new RemoteRealtimeServerMessage("command_result", null, null, result), RealtimeJsonOptions, cancellationToken);
        if (result.Ok)
        {
            // Not cancelled when this phone leaves, since the other phones still need the state.
            await BroadcastPresentationStateAsync(result.State, CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns early when nobody is connected, which also skips the backend state call. The
    /// generation is bumped before the slower preview build, so any next-slide preview queued
    /// earlier is already marked stale.
    /// </summary>
    private async Task BroadcastPresentationStateAsync(PresentationState? state = null, CancellationToken cancellationToken = default)
    {
        if (_realtimeConnections.IsEmpty)
        {
            return;
        }

        state ??= await _backendProvider.Current.GetStateAsync(cancellationToken);
        var generation = Interlocked.Increment(ref _previewGenerationVersion);
        // Embeds the current slide's preview in the state message.
        var message = await BuildPresentationStateMessageAsync(state, state.CurrentIndex, cancellationToken);
        await BroadcastRealtimeAsync(message, cancellationToken);
        // A null target means the delayed next-slide preview goes to all connections.
        QueueNextPreviewBroadcast(state, generation, null);
    }

    /// <summary>
    /// Reads the playback state when called. With no connections it returns a completed task.
    /// </summary>
    private Task BroadcastMediaPlaybackAsync(CancellationToken cancellationToken = default)
    {
        if (_realtimeConnections.IsEmpty)
        {
            return Task.CompletedTask;
        }

        return BroadcastRealtimeAsync(
            new RemoteRealtimeServerMessage("media_playback", null, CurrentMediaPlaybackState, null),
            cancellationToken);
    }

    /// <summary>
    /// Same steps as the broadcast, but for one new connection. It bumps the same shared
    /// generation, so a next-slide preview still queued for everyone is dropped when a client
    /// connects.
    /// </summary>
    private async Task SendPresentationStateAsync(RealtimeConnection connection, PresentationState? state = null, CancellationToken cancellationToken = default)
    {
        state ??= await _backendProvider.Current.GetStateAsync(cancellationToken);
        var generation = Interlocked.Increment(ref _previewGenerationVersion);
        var message = await BuildPresentationStateMessageAsync(state, state.CurrentIndex, cancellationToken);
        await connection.SendAsync(message, RealtimeJsonOptions, cancellationToken);
        QueueNextPreviewBroadcast(state, generation, connection);
    }

    /// <summary>
    /// Adds a preview only when previewIndex lies in 1..TotalCount and the backend is not
    /// "disconnected". The preview is always built at width 480 and attached as index, content type
    /// and base64. Any failure returns the plain state, so a preview problem never stops a state
    /// message.
    /// </summary>
    private async Task<RemoteRealtimeServerMessage> BuildPresentationStateMessageAsync(
        PresentationState state,
        int previewIndex,
        CancellationToken cancellationToken)
    {
        if (previewIndex <= 0 || previewIndex > state.TotalCount || state.ConnectionState == "disconnected")
        {
            return new RemoteRealtimeServerMessage("presentation_state", state, null, null);
        }

        try
        {
            var raw = await _backendProvider.Current.GetPreviewAsync(previewIndex, LightweightPreviewRenderer.PreviewWidth, cancellationToken);
            var preview = NormalizePreviewBytes(raw, LightweightPreviewRenderer.PreviewWidth);
            return new RemoteRealtimeServerMessage(
                "presentation_state",
                state,
                null,
                null,
                null,
                previewIndex,
                DetectPreviewContentType(preview),
                Convert.ToBase64String(preview));
        }
        catch
        {
            return new RemoteRealtimeServerMessage("presentation_state", state, null, null);
        }
    }

    /// <summary>
    /// Example: CurrentIndex 3 with TotalCount 10 queues index 4, while CurrentIndex 10 gives 11
    /// &gt; 10 and queues nothing. The task waits 150 ms and checks the generation both before and
    /// after building, so a newer state sent meanwhile cancels it. It uses CancellationToken.None
    /// because the request that started it may already be over, and it ignores every error.
    /// </summary>
    private void QueueNextPreviewBroadcast(PresentationState state, long generation, RealtimeConnection? targetConnection)
    {
        var nextIndex = state.CurrentIndex + 1;
        if (state.CurrentIndex <= 0 || nextIndex > state.TotalCount || state.ConnectionState == "disconnected")
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(150);
                if (generation != Volatile.Read(ref _previewGenerationVersion))
                {
                    return;
                }

                var message = await BuildPresentationStateMessageAsync(state, nextIndex, CancellationToken.None);
                if (generation != Volatile.Read(ref _previewGenerationVersion))
                {
                    return;
                }

                if (targetConnection is not null)
                {
                    await targetConnection.SendAsync(message, RealtimeJsonOptions, CancellationToken.None);
                    return;
                }

                await BroadcastRealtimeAsync(message, CancellationToken.None);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Sends the current playback snapshot to one connection only; /ws uses it right after the
    /// presentation state.
    /// </summary>
    private Task SendMediaPlaybackAsync(RealtimeConnection connection, CancellationToken cancellationToken = default)
        => connection.SendAsync(new RemoteRealtimeServerMessage("media_playback", null, CurrentMediaPlaybackState, null), RealtimeJsonOptions, cancellationToken);

    /// <summary>
    /// Error replies carry only the text; every other member is null and left out by
    /// RealtimeJsonOptions.
    /// </summary>
    private Task SendRealtimeErrorAsync(RealtimeConnection connection, string message, CancellationToken cancellationToken)
        => connection.SendAsync(new RemoteRealtimeServerMessage("error", null, null, null, message), RealtimeJsonOptions, cancellationToken);

    /// <summary>
    /// Iterates over a snapshot, so connections added or removed meanwhile do not disturb the loop.
    /// Sends happen one after another. A connection whose send throws is removed and disposed, and
    /// the rest still receive the message.
    /// </summary>
    private async Task BroadcastRealtimeAsync(RemoteRealtimeServerMessage message, CancellationToken cancellationToken)
    {
        foreach (var entry in _realtimeConnections.ToArray())
        {
            try
            {
                await entry.Value.SendAsync(message, RealtimeJsonOptions, cancellationToken);
            }
            catch
            {
                if (_realtimeConnections.TryRemove(entry.Key, out var connection))
                {
                    await connection.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Built on each announcer send from the current info and backend. The timestamp is Unix
    /// milliseconds in UTC.
    /// </summary>
    private HostDiscoveryAnnouncement BuildDiscoveryAnnouncement()
    {
        var info = CurrentInfo;
        return new HostDiscoveryAnnouncement(
            "fullslideremote-host",
            ProductName,
            ProductVersion,
            1,
            BuildHostId(info),
            Environment.MachineName,
            info.Url,
            info.Port,
            _backendProvider.Current.SourceType,
            info.IsRunning,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Machine name and port joined by a colon, for example "HOST:8754", so two servers on the same
    /// machine get different ids.
    /// </summary>
    private static string BuildHostId(RemoteServerInfo info)
        => $"{Environment.MachineName}:{info.Port}";

    /// <summary>
    /// With force false, the event fires only when no timestamp exists or at least 4 s have passed,
    /// and then the time is recorded. For example, polls at 1, 2, 3, 4 and 5 s fire at 1 and 5.
    /// With force true, the event always fires and the time is recorded only if updateReminderTime
    /// is set.
    /// </summary>
    private void RaisePairingApprovalRequested(PairingRequestSnapshot snapshot, bool force, bool updateReminderTime)
    {
        if (!force)
        {
            var now = DateTimeOffset.UtcNow;
            if (_pairingReminderTimes.TryGetValue(snapshot.Id, out var last) && now - last < PairingReminderInterval)
            {
                return;
            }

            _pairingReminderTimes[snapshot.Id] = now;
        }
        else if (updateReminderTime)
        {
            _pairingReminderTimes[snapshot.Id] = DateTimeOffset.UtcNow;
        }

        PairingApprovalRequested?.Invoke(this, new PairingApprovalRequestedEventArgs(snapshot));
        Log($"Pareamento pendente para {snapshot.DeviceName} ({snapshot.RemoteAddress}).");
    }

    /// <summary>
    /// The whole Authorization header value goes to the token store, which decides what counts as
    /// valid.
    /// </summary>
    private bool IsAuthorized(HttpRequest request)
        => _tokens.IsValid(request.Headers.Authorization);

    /// <summary>
    /// The cast of -1 only fills the out value when the slot is unknown; the method then returns
    /// false and callers ignore that value.
    /// </summary>
    private static bool TryParsePreviewSlot(string slot, out PreviewSlot previewSlot)
    {
        previewSlot = slot.Trim().ToLowerInvariant() switch
        {
            "current" => PreviewSlot.Current,
            "next" => PreviewSlot.Next,
            _ => (PreviewSlot)(-1)
        };

        return previewSlot == PreviewSlot.Current || previewSlot == PreviewSlot.Next;
    }

    /// <summary>
    /// Checks in this order: WebP, the eight-byte PNG signature, JPEG's leading marker bytes, then
    /// SVG or XML text within the first 128 bytes after leading whitespace. Anything else is
    /// application/octet-stream.
    /// </summary>
    private static string DetectPreviewContentType(byte[] bytes)
    {
        if (LightweightPreviewRenderer.IsWebp(bytes))
        {
            return "image/webp";
        }

        if (bytes.Length >= 8 &&
            bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
            bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
        {
            return "image/png";
        }

        if (bytes.Length >= 3 &&
            bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }

        if (bytes.Length >= 5)
        {
            var prefix = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 128)).TrimStart();
            if (prefix.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                prefix.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                return "image/svg+xml";
            }
        }

        return "application/octet-stream";
    }

    /// <summary>
    /// WebP input is returned untouched whatever the target width. Other input is converted, and a
    /// failed conversion gives a placeholder, so callers always get image bytes.
    /// </summary>
    private static byte[] NormalizePreviewBytes(byte[] bytes, int targetWidth)
    {
        if (LightweightPreviewRenderer.IsWebp(bytes))
        {
            return bytes;
        }

        try
        {
            return LightweightPreviewRenderer.ToWebp(bytes, targetWidth);
        }
        catch
        {
            return LightweightPreviewRenderer.BuildPlaceholder("Preview", "Imagem indisponivel");
        }
    }

    /// <summary>
    /// A missing or non-numeric value gives 480. A parsed number is passed to
    /// NormalizePreviewWidth.
    /// </summary>
    private static int ParsePreviewWidth(string? rawWidth)
    {
        if (!int.TryParse(rawWidth, out var width))
        {
            return LightweightPreviewRenderer.PreviewWidth;
        }

        return LightweightPreviewRenderer.NormalizePreviewWidth(width);
    }

    /// <summary>
    /// The body is read only for a JSON content type whose length is not 0; a body of unknown
    /// length is still read. The route's actionId always replaces any id in the body.
    /// </summary>
    private static async Task<RemoteActionRequest> BuildActionRequestAsync(
        string actionId,
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        if (!request.HasJsonContentType() || request.ContentLength == 0)
        {
            return new RemoteActionRequest(actionId);
        }

        var body = await request.ReadFromJsonAsync<RemoteActionRequest>(cancellationToken);
        return new RemoteActionRequest(actionId, body?.SlideNumber, body?.Message);
    }

    /// <summary>
    /// The folder is created if missing. The stored name comes from BuildStoredFileName with local
    /// time, and File.Create replaces any existing file with the same name.
    /// </summary>
    private static async Task<string> SaveUploadedFileAsync(IFormFile file, CancellationToken cancellationToken)
    {
        var root = GetUploadRoot();
        Directory.CreateDirectory(root);

        var safeName = BuildStoredFileName(file.FileName, DateTime.Now);
        var destination = Path.Combine(root, safeName);

        await using var output = File.Create(destination);
        await file.CopyToAsync(output, cancellationToken);
        return destination;
    }

    /// <summary>
    /// Documents/FullSlideRemote/Uploads for the current user. It is created on the first upload,
    /// and ListMediaFiles treats a missing folder as empty.
    /// </summary>
    private static string GetUploadRoot()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents, "FullSlideRemote", "Uploads");
    }

    /// <summary>
    /// Newest first by creation time, capped at 80 entries. Each item's id is the stored file name,
    /// which ResolveMediaFile accepts back.
    /// </summary>
    private static IReadOnlyList<MediaFileItem> ListMediaFiles()
    {
        var root = GetUploadRoot();
        if (!Directory.Exists(root))
        {
            return Array.Empty<MediaFileItem>();
        }

        return Directory.EnumerateFiles(root)
            .Select(path =>
            {
                var info = new FileInfo(path);
                var storedName = info.Name;
                var displayName = BuildDisplayFileName(storedName);
                return new MediaFileItem(
                    storedName,
                    displayName,
                    info.Length,
                    DetectContentTypeFromExtension(info.Extension),
                    info.CreationTimeUtc);
            })
            .OrderByDescending(file => file.CreatedAt)
            .Take(80)
            .ToList();
    }

    /// <summary>
    /// Path.GetFileName drops any directory part of the id, so "..\\x.mp3" becomes "x.mp3". The
    /// full path must start with the upload root and the file must exist, or null is returned.
    /// </summary>
    private static (MediaFileItem File, string Path)? ResolveMediaFile(string fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId))
        {
            return null;
        }

        var root = Path.GetFullPath(GetUploadRoot());
        var name = Path.GetFileName(fileId);
        var path = Path.GetFullPath(Path.Combine(root, name));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return null;
        }

        var info = new FileInfo(path);
        var displayName = BuildDisplayFileName(info.Name);
        return (new MediaFileItem(info.Name, displayName, info.Length, DetectContentTypeFromExtension(info.Extension), info.CreationTimeUtc), path);
    }

    /// <summary>
    /// Extension matching ignores case. An unknown extension gives application/octet-stream.
    /// </summary>
    private static string DetectContentTypeFromExtension(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".wmv" => "video/x-ms-wmv",
            ".avi" => "video/x-msvideo",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// A blank name becomes "midia". Any directory part is dropped and each character invalid in
    /// file names becomes '_'.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var name = Path.GetFileName(string.IsNullOrWhiteSpace(fileName) ? "midia" : fileName);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return name;
    }

    /// <summary>
    /// Example: "My Song.mp3" becomes "My Song_" followed by the time formatted as yyyyMMdd_HHmmss,
    /// then ".mp3". A name that is only an extension, such as ".mp3", gets the base name "midia".
    /// Trailing underscores are trimmed so the stamp never follows a double underscore.
    /// </summary>
    private static string BuildStoredFileName(string fileName, DateTime now)
    {
        var safeName = SanitizeFileName(fileName);
        var extension = Path.GetExtension(safeName);
        var baseName = Path.GetFileNameWithoutExtension(safeName).Trim();

        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "midia";
        }

        baseName = baseName.TrimEnd('_');
        return $"{baseName}_{now:yyyyMMdd_HHmmss}{extension}";
    }

    /// <summary>
    /// Only names that start with an eight-digit and a six-digit group, followed by an underscore
    /// and a name, are rewritten, moving the stamp to the end. For example,
    /// "12345678_123456_song.mp3" becomes "song_12345678_123456.mp3". Any other name is returned
    /// unchanged.
    /// </summary>
    private static string BuildDisplayFileName(string storedFileName)
    {
        var fileName = Path.GetFileName(storedFileName);
        var extension = Path.GetExtension(fileName);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var match = System.Text.RegularExpressions.Regex.Match(
            nameWithoutExtension,
            "^(?<date>\\d{8}_\\d{6})_(?<name>.+)$");

        if (!match.Success)
        {
            return fileName;
        }

        var restoredName = match.Groups["name"].Value.Trim('_', ' ', '-');
        if (string.IsNullOrWhiteSpace(restoredName))
        {
            return fileName;
        }

        return restoredName + "_" + match.Groups["date"].Value + extension;
    }

    /// <summary>
    /// Only successful actions with one of the five listed ids raise a cue. For mensagem_operador
    /// the phone's own trimmed message is used when present, otherwise the backend's result
    /// message.
    /// </summary>
    private void RaiseOperatorCueIfNeeded(RemoteActionRequest request, RemoteCommandResult result)
    {
        if (!result.Ok)
        {
            return;
        }

        // The id is trimmed and lower-cased as the backends do, so every cue they accept is raised.
        var actionId = (request.ActionId ?? string.Empty).Trim().ToLowerInvariant();
        var label = actionId switch
        {
            "fundo_musical" => "Fundo musical",
            "cue_entrada" => "Entrada",
            "cue_video" => "Video",
            "encerrar_musica" => "Encerrar musica",
            "mensagem_operador" => "Alerta",
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        var comment = actionId == "mensagem_operador" && !string.IsNullOrWhiteSpace(request.Message)
            ? request.Message.Trim()
            : result.Message;

        OperatorCueReceived?.Invoke(this, new OperatorCueEventArgs(label, comment));
    }

    /// <summary>
    /// Each line is prefixed with the PC's local time in HH:mm:ss.
    /// </summary>
    private void Log(string message)
    {
        LogReceived?.Invoke(this, $"[{DateTime.Now:HH:mm:ss}] {message}");
    }
}
