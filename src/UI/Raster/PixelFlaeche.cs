namespace Wellavik.UI.Raster;

/// <summary>Eine Zeichenfläche: vormultiplizierte <c>0xAARRGGBB</c>-Pixel, zeilenweise, Zeilenlänge = Breite.</summary>
public class PixelFlaeche(int breite, int hoehe)
{
    /// <summary>Die Breite in Pixeln.</summary>
    public int Breite { get; } = breite;

    /// <summary>Die Höhe in Pixeln.</summary>
    public int Hoehe { get; } = hoehe;

    /// <summary>Die Pixel, <see cref="Breite"/> × <see cref="Hoehe"/>.</summary>
    public uint[] Pixel { get; } = new uint[breite * hoehe];

    /// <summary>Die ganze Fläche als Rechteck.</summary>
    public PixelRechteck Gesamt => new(0, 0, Breite, Hoehe);
}
