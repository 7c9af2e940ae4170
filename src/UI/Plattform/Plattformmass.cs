using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Maßstab und Umrechnung zwischen Einheiten und Pixeln.</summary>
public static class Plattformmass
{
    /// <summary>Der kleinste und der größte Maßstab.</summary>
    private const double Kleinster = 0.25, Groesster = 8;

    /// <summary>Die größte Pixelkante.</summary>
    private const int MaxPixel = 16384;

    /// <summary>Begrenzt einen Maßstab auf 0,25 bis 8; NaN, 0 und Negatives werden 1.</summary>
    public static double Begrenze(double skala) => skala > 0 ? Math.Clamp(skala, Kleinster, Groesster) : 1;

    /// <summary>Eine Größe in Einheiten als ganze Pixel, je Kante 1 bis 16384.</summary>
    public static (int Breite, int Hoehe) InPixel(Size groesse, double skala) =>
        (Pixel(groesse.Width * skala), Pixel(groesse.Height * skala));

    private static int Pixel(double wert) =>
        double.IsNaN(wert) ? 1 : (int)Math.Clamp(Math.Round(wert, MidpointRounding.AwayFromZero), 1, MaxPixel);

    /// <summary>Eine Pixelstelle in Einheiten.</summary>
    public static Point InEinheiten(int x, int y, double skala) => new(x / skala, y / skala);
}
