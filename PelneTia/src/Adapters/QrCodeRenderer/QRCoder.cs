/*
 * Turns a session id into PNG bytes of a QR code: the id is wrapped in a one-field JSON object,
 * encoded, drawn as a bitmap and saved as PNG.
 */
using QRCoder;
using System.IO;
using BitmapQr = QRCoder.QRCode;

namespace PelneTia.Adapters.QrCodeRenderer
{
    public interface IPort
    {
        byte[] Render(string sessionId);
    }

    public class QRCoder : IPort
    {
        public byte[] Render(string sessionId)
        {
            using var generator = new QRCodeGenerator();
                // Level Q lets scanners recover about a quarter of damaged codewords.
                using var qrCodeData = generator.CreateQrCode("{\"technicianModeSessionId\":\"" + sessionId + "\"}", QRCodeGenerator.ECCLevel.Q);
            {
                using var qrCode = new BitmapQr(qrCodeData);
                {
                    // Draws each module as a 20-pixel square.
                    using var bitmap = qrCode.GetGraphic(20);
                    {
                        using var ms = new MemoryStream();
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // ToArray copies the bytes out, so they stay valid after the stream is
                        // disposed.
                        return ms.ToArray();
                    }
                }
            }
        }
    }
}
