/*
 * The server's jobs end to end: a real RemoteServerService on the simulator, driven over HTTP,
 * WebSocket and UDP from 127.0.0.1 as a phone would.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;
using FullSlideRemote.Core.Remote;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FullSlideRemote.Core.Tests;

public sealed class RemoteServerServiceTests
{
    [Fact]
    public async Task HealthAnswersWithoutTokenAndNamesTheSource()
    {
        await using var running = await RunningServer.StartAsync();

        var health = await running.Http.GetFromJsonAsync<HealthResponse>("/api/health");

        Assert.True(health!.Running);
        Assert.Equal("mock", health.SourceType);
    }

    [Fact]
    public async Task PairingQrIsPngOfThePayload()
    {
        await using var running = await RunningServer.StartAsync();

        var response = await running.Http.GetAsync("/api/pairing/qr");
        var bytes = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, bytes[..4]);
        using var payload = JsonDocument.Parse(running.Info.PairingPayload);
        Assert.Equal("fullslideremote-host", payload.RootElement.GetProperty("productId").GetString());
        Assert.Equal(running.Info.Url, payload.RootElement.GetProperty("url").GetString());
    }

    [Fact]
    public async Task ApprovedPairingGivesTokenThatOpensTheApi()
    {
        await using var running = await RunningServer.StartAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, (await running.Http.GetAsync("/api/state")).StatusCode);

        var token = await running.PairAsync();

        Assert.Equal(HttpStatusCode.OK, (await running.Http.GetAsync("/api/state")).StatusCode);
        // The same device asking again is let in at once with its token, and each success clears
        // its attempts, so asking more than five times is never blocked.
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            var again = await running.Http.PostAsJsonAsync("/api/auth", new AuthRequest("phone-1"));
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            Assert.Equal(token, (await again.Content.ReadFromJsonAsync<AuthResponse>())!.Token);
        }
    }

    [Fact]
    public async Task RejectedUnknownAndRepeatedPairingsAreRefused()
    {
        await using var running = await RunningServer.StartAsync();

        var rejected = await running.RequestPairingAsync(approve: false);
        var unknown = await running.Http.GetAsync("/api/auth/request/desconhecido");

        Assert.Equal(HttpStatusCode.Forbidden, rejected.StatusCode);
        Assert.Equal("rejected", (await rejected.Content.ReadFromJsonAsync<AuthResponse>())!.Status);
        Assert.Equal(HttpStatusCode.Gone, unknown.StatusCode);
        Assert.False(running.Server.ApprovePairingRequest("desconhecido", out _));

        // The first request counted as one attempt; four more fill the window of five.
        for (var attempt = 2; attempt <= 5; attempt++)
        {
            var pending = await running.Http.PostAsJsonAsync("/api/auth", new AuthRequest("phone-2"));
            Assert.Equal(HttpStatusCode.Accepted, pending.StatusCode);
        }

        var blocked = await running.Http.PostAsJsonAsync("/api/auth", new AuthRequest("phone-2"));
        Assert.Equal(HttpStatusCode.TooManyRequests, blocked.StatusCode);
        Assert.StartsWith("Muitas tentativas. Aguarde", (await blocked.Content.ReadFromJsonAsync<AuthResponse>())!.Message);
    }

    [Fact]
    public async Task ActionOverHttpMovesTheSimulator()
    {
        await using var running = await RunningServer.StartAsync();
        await running.PairAsync();

        var response = await running.Http.PostAsync("/api/action/proximo", null);
        var result = await response.Content.ReadFromJsonAsync<RemoteCommandResult>();
        var unknown = await running.Http.PostAsync("/api/action/voar", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, result!.State.CurrentIndex);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task OperatorCuesReachThePcWithThePhonesMessage()
    {
        await using var running = await RunningServer.StartAsync();
        await running.PairAsync();
        var cues = new List<OperatorCueEventArgs>();
        running.Server.OperatorCueReceived += (_, cue) => cues.Add(cue);

        await running.Http.PostAsJsonAsync("/api/action/mensagem_operador", new { message = "  sobe o som " });
        await running.Http.PostAsync("/api/action/cue_entrada", null);
        await running.Http.PostAsync("/api/action/proximo", null);

        Assert.Equal(
            [new OperatorCueEventArgs("Alerta", "sobe o som"), new OperatorCueEventArgs("Entrada", "Aviso de entrada enviado ao operador.")],
            cues);
    }

    [Fact]
    public async Task ActionOverWebSocketAnswersThenBroadcastsStateAndNextPreview()
    {
        await using var running = await RunningServer.StartAsync();
        var token = await running.PairAsync();
        using var socket = await running.ConnectAsync(token);

        var initial = await RunningServer.ReceiveTypeAsync(socket, "presentation_state");
        Assert.Equal(1, initial.GetProperty("previewIndex").GetInt32());
        await RunningServer.ReceiveTypeAsync(socket, "media_playback");
        Assert.Equal(2, (await RunningServer.ReceiveAsync(socket)).GetProperty("previewIndex").GetInt32());

        var action = JsonSerializer.SerializeToUtf8Bytes(new { type = "action", actionId = "proximo" });
        await socket.SendAsync(action, WebSocketMessageType.Text, true, CancellationToken.None);

        var result = await RunningServer.ReceiveAsync(socket);
        var state = await RunningServer.ReceiveAsync(socket);
        var next = await RunningServer.ReceiveAsync(socket);
        Assert.Equal("command_result", result.GetProperty("type").GetString());
        Assert.True(result.GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.Equal("presentation_state", state.GetProperty("type").GetString());
        Assert.Equal(2, state.GetProperty("state").GetProperty("currentIndex").GetInt32());
        Assert.Equal("image/webp", state.GetProperty("previewContentType").GetString());
        Assert.True(LightweightPreviewRenderer.IsWebp(Convert.FromBase64String(state.GetProperty("previewImage").GetString()!)));
        Assert.Equal(3, next.GetProperty("previewIndex").GetInt32());

        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"ping\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        Assert.Equal("error", (await RunningServer.ReceiveAsync(socket)).GetProperty("type").GetString());
    }

    [Fact]
    public async Task StateStillReachesTheOtherPhonesWhenTheSendingRequestIsAborted()
    {
        using var abort = new CancellationTokenSource();
        await using var running = await RunningServer.StartAsync(beforeAction: async (_, requestAborted) =>
        {
            // The phone gives up while its action is on the way, and the action still runs.
            abort.Cancel();
            await Task.Delay(TimeSpan.FromSeconds(10), requestAborted).ContinueWith(_ => { });
        });
        var token = await running.PairAsync();
        using var socket = await running.ConnectAsync(token);
        await RunningServer.ReceiveTypeAsync(socket, "media_playback");
        await RunningServer.ReceiveAsync(socket);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.Http.PostAsync("/api/action/proximo", null, abort.Token));

        var state = await RunningServer.ReceiveTypeAsync(socket, "presentation_state");
        Assert.Equal(2, state.GetProperty("state").GetProperty("currentIndex").GetInt32());
    }

    [Fact]
    public async Task OverlappingStartsRunOneServerThatStopEnds()
    {
        await using var server = new RemoteServerService(new MockPresentationBackend());

        // Each start gets a thread of its own, so the two really overlap.
        var infos = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Factory.StartNew(() => server.StartAsync(), TaskCreationOptions.LongRunning).Unwrap()));
        await server.StopAsync();

        Assert.Equal(infos[0].Port, infos[1].Port);
        using var client = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, infos[0].Port));
    }

    [Fact]
    public async Task PreviewsAreWebp()
    {
        await using var running = await RunningServer.StartAsync();
        await running.PairAsync();

        foreach (var path in new[] { "/api/preview/current", "/api/preview/next?w=1600", "/api/preview/index/4" })
        {
            var response = await running.Http.GetAsync(path);
            Assert.Equal("image/webp", response.Content.Headers.ContentType!.MediaType);
            Assert.True(LightweightPreviewRenderer.IsWebp(await response.Content.ReadAsByteArrayAsync()));
        }

        Assert.Equal(HttpStatusCode.NotFound, (await running.Http.GetAsync("/api/preview/outro")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await running.Http.GetAsync("/api/preview/index/0")).StatusCode);
    }

    [Fact]
    public async Task UploadedImageIsListedThumbnailedPlayedAndDeleted()
    {
        await using var running = await RunningServer.StartAsync();
        await running.PairAsync();
        MediaUploadedEventArgs? uploaded = null;
        MediaControlEventArgs? control = null;
        running.Server.MediaUploaded += (_, e) => uploaded = e;
        running.Server.MediaControlRequested += (_, e) => control = e;

        using var image = new Image<Rgba32>(64, 48);
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(png.ToArray());
        file.Headers.ContentType = new("image/png");
        form.Add(file, "file", "palco.png");

        var upload = await (await running.Http.PostAsync("/api/media/upload", form)).Content.ReadFromJsonAsync<MediaUploadResponse>();
        var files = await running.Http.GetFromJsonAsync<List<MediaFileItem>>("/api/media/files");
        var thumbnail = await running.Http.GetByteArrayAsync($"/api/media/thumbnail/{upload!.FileId}");
        var play = await running.Http.PostAsJsonAsync("/api/media/control", new MediaControlRequest("play", upload.FileId));
        var delete = await running.Http.DeleteAsync($"/api/media/{upload.FileId}");

        Assert.True(upload.Ok);
        Assert.StartsWith(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Documents"), upload.SavedPath);
        Assert.Equal(upload.SavedPath, uploaded!.SavedPath);
        Assert.Equal("image/png", Assert.Single(files!).ContentType);
        Assert.True(LightweightPreviewRenderer.IsWebp(thumbnail));
        Assert.Equal(HttpStatusCode.OK, play.StatusCode);
        Assert.Equal(("play", upload.SavedPath), (control!.Command, control.FilePath));
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.False(File.Exists(upload.SavedPath));
        Assert.Equal(HttpStatusCode.NotFound, (await running.Http.PostAsJsonAsync("/api/media/control", new MediaControlRequest("play", upload.FileId))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await running.Http.PostAsJsonAsync("/api/media/control", new MediaControlRequest("dance"))).StatusCode);
    }

    [Fact]
    public async Task PlaybackStateFromTheHostReachesThePhones()
    {
        await using var running = await RunningServer.StartAsync();
        var token = await running.PairAsync();
        using var socket = await running.ConnectAsync(token);
        await RunningServer.ReceiveTypeAsync(socket, "media_playback");

        running.Server.UpdateMediaPlaybackState(new MediaPlaybackState(true, "video_1.mp4", "video.mp4", "video/mp4", false, true, 12.5, 60, 80, 90));

        var playback = (await RunningServer.ReceiveTypeAsync(socket, "media_playback")).GetProperty("playback");
        Assert.True(playback.GetProperty("active").GetBoolean());
        Assert.Equal("video_1.mp4", playback.GetProperty("fileId").GetString());
        Assert.Equal(80, playback.GetProperty("volumePercent").GetInt32());
    }

    [Fact]
    public async Task DiscoveryAnnouncementArrivesOnThisMachine()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, LanDiscoveryAnnouncer.DiscoveryPort));
        await using var running = await RunningServer.StartAsync();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var datagram = await listener.ReceiveAsync(timeout.Token);
        var announcement = JsonSerializer.Deserialize<HostDiscoveryAnnouncement>(datagram.Buffer, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        Assert.Equal("fullslideremote-host", announcement!.ProductId);
        Assert.Equal(running.Info.Port, announcement.Port);
        Assert.True(announcement.Active);
    }
}
