using System;
using System.Drawing;

namespace QuaroMex.Adapters.QrCodeRenderer
{
    public interface IPort
    {
        Bitmap RenderToBitmap(Object payload);
        byte[] RenderToPngBytes(Object payload);
    }
}
