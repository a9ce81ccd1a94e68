using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;
using QRCoder;

namespace QuaroMex.Adapters.QrCodeRenderer
{
    public class QRCoder : IPort
    {
        /// <summary>
        /// The QR code encodes the whole JSON text, so a large payload can go past QR capacity and
        /// throw in CreateQrCode.
        /// </summary>
        public Bitmap RenderToBitmap(Object payload)
        {
            // Serialize the payload to JSON
            string jsonString = JsonConvert.SerializeObject(payload);

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(jsonString, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                // The caller owns the returned bitmap and must dispose it; 20 pixels per module,
                // so a 25-module code is 500 pixels wide plus the quiet zone.
                return qrCode.GetGraphic(20);
            }
        }

        public byte[] RenderToPngBytes(Object payload)
        {
            // Disposing the bitmap here is safe because its PNG bytes have already been copied out
            // by ToArray.
            using (Bitmap qrCodeImage = RenderToBitmap(payload))
            using (MemoryStream ms = new MemoryStream())
            {
                // Save the QR code image to the MemoryStream in PNG format
                qrCodeImage.Save(ms, ImageFormat.Png);

                // Return the image as a byte array
                return ms.ToArray();
            }
        }
    }
}
