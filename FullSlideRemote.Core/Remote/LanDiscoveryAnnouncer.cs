/*
 * Announces the host on the local network: every two seconds one UDP datagram with the
 * announcement as camelCase JSON goes to port 8753 of the broadcast address, or of the address in
 * FULLSLIDE_DISCOVERY_ADDRESS when that variable is set.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Remote;

public sealed class LanDiscoveryAnnouncer(Func<HostDiscoveryAnnouncement> buildAnnouncement, Action<string> log)
{
    public const int DiscoveryPort = 8753;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private CancellationTokenSource? _stop;
    private Task? _loop;

    public void Start()
    {
        _stop = new CancellationTokenSource();
        _loop = RunAsync(_stop.Token);
    }

    public async Task StopAsync()
    {
        if (_stop is null || _loop is null)
        {
            return;
        }

        _stop.Cancel();
        await _loop;
        _stop.Dispose();
        _stop = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var address = Environment.GetEnvironmentVariable("FULLSLIDE_DISCOVERY_ADDRESS");
        var target = new IPEndPoint(string.IsNullOrWhiteSpace(address) ? IPAddress.Broadcast : IPAddress.Parse(address), DiscoveryPort);
        using var client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var failureLogged = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Built anew for each send, so the announcement always carries the current state.
                var payload = JsonSerializer.SerializeToUtf8Bytes(buildAnnouncement(), JsonOptions);
                await client.SendAsync(payload, target, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                if (!failureLogged)
                {
                    log("Falha ao enviar anuncio LAN: " + ex.Message);
                    failureLogged = true;
                }
            }
            catch
            {
                return;
            }

            try
            {
                await Task.Delay(Interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
