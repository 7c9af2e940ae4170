namespace Wellavik.UI.Raster;

/// <summary>Ein Rechteck in Pixeln; <c>default</c> ist leer.</summary>
public readonly record struct PixelRechteck(int X, int Y, int Breite, int Hoehe)
{
    /// <summary>Ob das Rechteck keine Fläche hat.</summary>
    public bool IstLeer => Breite <= 0 || Hoehe <= 0;

    /// <summary>Der Schnitt mit einem anderen Rechteck; leer, wenn sie sich nicht überlappen.</summary>
    public PixelRechteck Schnitt(PixelRechteck anderes)
    {
        int x = Math.Max(X, anderes.X), y = Math.Max(Y, anderes.Y);
        int r = Math.Min(X + Breite, anderes.X + anderes.Breite), u = Math.Min(Y + Hoehe, anderes.Y + anderes.Hoehe);
        return r > x && u > y ? new PixelRechteck(x, y, r - x, u - y) : default;
    }
}
