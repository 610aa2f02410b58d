using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace TimeControl.Admin;

/// <summary>The pairing code as a QR image, for the parent's phone (UiText OnlinePairQrHint).</summary>
public static class PairingQr
{
    public static BitmapSource ToBitmapSource(string text, int pixelsPerModule)
    {
        var png = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, pixelsPerModule);
        using var stream = new MemoryStream(png);
        // OnLoad decodes the whole image here, so the stream can be disposed on return. Freeze
        // lets other threads use the bitmap.
        var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        image.Freeze();
        return image;
    }
}
