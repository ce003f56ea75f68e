/*
 * One phone's WebSocket on /ws. Sends go out one at a time as UTF-8 JSON text frames, and
 * disposing closes the socket once, never throwing.
 */
using System.Net.WebSockets;
using System.Text.Json;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Remote;

public sealed class RealtimeConnection(string id, WebSocket socket) : IAsyncDisposable
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private int _disposed;

    public string Id { get; } = id;

    public WebSocket Socket { get; } = socket;

    public async Task SendAsync(RemoteRealtimeServerMessage message, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, options);
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            // The close waits for a running send, but never more than two seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _sendLock.WaitAsync(timeout.Token);
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Encerrado", timeout.Token);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch
        {
            // Uma conexao ja quebrada nao impede o encerramento.
        }
    }
}
