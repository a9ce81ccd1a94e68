/*
 * Exposes QR code generation to the UI as a Func field that maps a string to a Bitmap and forwards
 * each call to the QRCoder adapter.
 */
using AEOperatingSystemLogInRequestLauncher.Adapters.QRCodeGenerator;
using System;
using System.Drawing;

namespace AEOperatingSystemLogInRequestLauncher
{
    // a simplified API mapping of IPort to UI (Model-View-ViewModel pattern)
    public class QRCodeGenerator
    {
        public Func<string, Bitmap> Generate;

        public QRCodeGenerator()
        {
            Adapters.QRCodeGenerator.QRCoder qrCodeGenerator = new Adapters.QRCodeGenerator.QRCoder();

            // The delegate captures one adapter instance and reuses it on every call; because the
            // field is public, assigning it later replaces the generator for all callers.
            this.Generate = delegate (string data)
            {
                return qrCodeGenerator.Generate(data);
            };
        }
    }
}
