/*
 * Builds the text that the pairing QR code carries: the discovery product id, the protocol version
 * and the server URL as a small JSON object.
 */
using System.Text.Json;

namespace FullSlideRemote.Core.Remote;

public static class PairingPayload
{
    public static string Build(string url)
        => JsonSerializer.Serialize(new { productId = "fullslideremote-host", protocolVersion = 1, url });
}
