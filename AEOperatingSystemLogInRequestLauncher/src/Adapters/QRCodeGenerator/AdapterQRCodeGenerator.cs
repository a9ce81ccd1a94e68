/*
 * Turns a string into a QR code image using the QRCoder library. Interface IPort states the
 * contract, and class QRCoder implements it by building the code data and rendering it as a
 * Bitmap.
 */
using System.Drawing;
using QRCoder;

namespace AEOperatingSystemLogInRequestLauncher.Adapters.QRCodeGenerator
{
    interface IPort
    {
        Bitmap Generate(string data);
    }

    public class QRCoder : IPort
    {
        public Bitmap Generate(string data)
        {
            global::QRCoder.QRCodeGenerator qrCodeGenerator = new global::QRCoder.QRCodeGenerator();
            QRCodeData qrCodeData = qrCodeGenerator.CreateQrCode(data, global::QRCoder.QRCodeGenerator.ECCLevel.Q, false, false, global::QRCoder.QRCodeGenerator.EciMode.Default, -1);

            QRCode qrCode = new QRCode(qrCodeData);

            // Example: a symbol 21 modules wide at 20 pixels per module is drawn 420 pixels wide,
            // plus any border the library adds.
            int pixelsPerModule = 20; // the raw, uncompressed size of the image in pixels, per module

            return qrCode.GetGraphic(pixelsPerModule);
        }
    }
}
