/*
 * Draws a QR code as PNG bytes with QRCoder's own PNG writer, so no System.Drawing is needed.
 */
using QRCoder;

namespace FullSlideRemote.Core.Remote;

public static class QrCodeService
{
    public static byte[] GeneratePng(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(10);
    }
}
