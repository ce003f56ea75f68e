/*
 * Test helper: a real RemoteServerService on the simulator, reached over http://127.0.0.1:port,
 * with the phone's side of pairing and of the /ws channel.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Remote;

namespace FullSlideRemote.Core.Tests;

/// <summary>
/// Pairs a live server with an HttpClient on its port; disposing it releases both, and ReceiveAsync
/// and ReceiveTypeAsync need no instance.
/// </summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private RunningServer(RemoteServerService server, RemoteServerInfo info)
    {
        Server = server;
        Info = info;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{info.Port}") };
    }

    public RemoteServerService Server { get; }
    public RemoteServerInfo Info { get; }
    public HttpClient Http { get; }

    public static async Task<RunningServer> StartAsync(IPresentationBackend? backend = null, Func<string, CancellationToken, Task>? beforeAction = null)
    {
        // A null backend falls back to MockPresentationBackend; beforeAction is handed to the
        // server unchanged.
        var server = new RemoteServerService(new MutablePresentationBackendProvider(backend ?? new MockPresentationBackend()), null, beforeAction);
        var info = await server.StartAsync();
        return new RunningServer(server, info);
    }

    /// <summary>
    /// Asks to pair, answers the request with approve or reject on the PC side, and returns the
    /// phone's poll of the request.
    /// </summary>
    public async Task<HttpResponseMessage> RequestPairingAsync(bool approve, string deviceId = "phone-1")
    {
        var begin = await Http.PostAsJsonAsync("/api/auth", new AuthRequest(deviceId, "Telefone"));
        // Pairing starts as a pending request, so the server must answer 202 Accepted before the
        // request id can be read.
        Assert.Equal(HttpStatusCode.Accepted, begin.StatusCode);
        var requestId = (await begin.Content.ReadFromJsonAsync<AuthResponse>())!.RequestId!;
        // Approve or reject must report success, or the test fails here; the out value is ignored.
        Assert.True(approve ? Server.ApprovePairingRequest(requestId, out _) : Server.RejectPairingRequest(requestId, out _));
        return await Http.GetAsync($"/api/auth/request/{requestId}");
    }

    public async Task<string> PairAsync()
    {
        var response = await RequestPairingAsync(approve: true);
        var token = (await response.Content.ReadFromJsonAsync<AuthResponse>())!.Token!;
        // Every later call through Http now sends this bearer token; a second PairAsync replaces
        // it.
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token;
    }

    public async Task<ClientWebSocket> ConnectAsync(string token)
    {
        var socket = new ClientWebSocket();
        // The token goes in the upgrade request's Authorization header.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Info.Port}/ws"), CancellationToken.None);
        return socket;
    }

    public static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        // One 10-second deadline covers every frame of a message; when it runs out, ReceiveAsync
        // throws instead of returning.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var payload = new MemoryStream();
        var buffer = new byte[16384];
        WebSocketReceiveResult result;
        // Frames are appended until EndOfMessage, so a 40000-byte message arrives as 16384 + 16384
        // + 7232 bytes.
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            payload.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        // The whole payload is decoded as UTF-8 and parsed as a single JSON document.
        return JsonDocument.Parse(Encoding.UTF8.GetString(payload.ToArray())).RootElement;
    }

    /// <summary>
    /// Reads until a message of the given type arrives, skipping the others.
    /// </summary>
    public static async Task<JsonElement> ReceiveTypeAsync(ClientWebSocket socket, string type)
    {
        // The loop ends only on a match or an exception, such as a timeout in ReceiveAsync.
        while (true)
        {
            var message = await ReceiveAsync(socket);
            // A message without a "type" property makes GetProperty throw.
            if (message.GetProperty("type").GetString() == type)
            {
                return message;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.DisposeAsync();
    }
}
