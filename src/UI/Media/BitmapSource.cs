namespace Wellavik.UI.Media;

/// <summary>Ein Bild aus vormultiplizierten <c>0xAARRGGBB</c>-Pixeln, zeilenweise, Zeilenlänge = Breite.</summary>
public class BitmapSource(int pixelWidth, int pixelHeight, uint[] pixels)
{
    /// <summary>Die Breite in Pixeln.</summary>
    public int PixelWidth { get; } = pixelWidth;

    /// <summary>Die Höhe in Pixeln.</summary>
    public int PixelHeight { get; } = pixelHeight;

    /// <summary>Die Pixel.</summary>
    public uint[] Pixels { get; } = pixels;
}
