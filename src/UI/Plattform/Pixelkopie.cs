using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Kopiert Bereiche einer <see cref="PixelFlaeche"/> in Pixelpuffer.</summary>
public static class Pixelkopie
{
    /// <summary>
    /// Kopiert <paramref name="bereich"/> an dieselbe Stelle eines Ziels mit der Zeilenlänge
    /// <paramref name="zielBreite"/>, beschnitten auf Quelle und Ziel.
    /// </summary>
    /// <param name="deckend">Setzt die Deckkraft jedes kopierten Pixels auf voll.</param>
    public static void Kopiere(PixelFlaeche quelle, PixelRechteck bereich, Span<uint> ziel, int zielBreite, int zielHoehe, bool deckend)
    {
        var r = bereich.Schnitt(quelle.Gesamt).Schnitt(new PixelRechteck(0, 0, zielBreite, zielHoehe));
        if (r.IstLeer) return;
        for (int y = r.Y; y < r.Y + r.Hoehe; y++)
        {
            var zeile = quelle.Pixel.AsSpan(y * quelle.Breite + r.X, r.Breite);
            var hin = ziel.Slice(y * zielBreite + r.X, r.Breite);
            zeile.CopyTo(hin);
            if (deckend) foreach (ref var p in hin) p |= 0xFF000000;
        }
    }

    /// <summary>Das kleinste Rechteck um beide; ein leeres zählt nicht.</summary>
    public static PixelRechteck Huelle(PixelRechteck a, PixelRechteck b)
    {
        if (a.IstLeer) return b;
        if (b.IstLeer) return a;
        int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new PixelRechteck(x, y, Math.Max(a.X + a.Breite, b.X + b.Breite) - x, Math.Max(a.Y + a.Hoehe, b.Y + b.Hoehe) - y);
    }
}
