using System.Globalization;
using System.IO.Compression;
using System.Text;
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>Schreibt einen Druckauftrag als PDF: je Bild eine Seite, das Bild oben links in seiner Größe zu 96 Pixeln je Zoll auf weißem Papier.</summary>
public static class PdfDruck
{
    /// <summary>Schreibt die PDF des Auftrags; das Papier kommt aus seiner Einrichtung, ein Pixel misst 72/96 Punkt.</summary>
    /// <exception cref="OperationCanceledException"><paramref name="abbruch"/> wurde ausgelöst.</exception>
    public static void Schreibe(Druckauftrag auftrag, Stream ziel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        var seite = auftrag.Einrichtung.Seite;
        double breite = Punkte(seite.Width), hoehe = Punkte(seite.Height);
        if (auftrag.Einrichtung.Quer)
        {
            (breite, hoehe) = (hoehe, breite);
        }

        var aus = new Ausgabe(ziel);
        int anzahl = auftrag.Seiten.Count;
        aus.Text("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        // Objekt 1 ist der Katalog, 2 der Seitenbaum, je Seite folgen Seite, Inhalt und Bild.
        aus.Objekt(1, "<< /Type /Catalog /Pages 2 0 R >>");
        var kinder = new StringBuilder();
        for (int i = 0; i < anzahl; i++)
        {
            kinder.Append(CultureInfo.InvariantCulture, $"{3 + 3 * i} 0 R ");
        }

        aus.Objekt(2, $"<< /Type /Pages /Kids [{kinder}] /Count {anzahl} >>");
        for (int i = 0; i < anzahl; i++)
        {
            abbruch.ThrowIfCancellationRequested();
            var bild = auftrag.Seiten[i];
            int nr = 3 + 3 * i;
            aus.Objekt(nr, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Zahl(breite)} {Zahl(hoehe)}] /Resources << /XObject << /Bild {nr + 2} 0 R >> >> /Contents {nr + 1} 0 R >>");
            double b = Punkte(bild.Breite), h = Punkte(bild.Hoehe);
            aus.Strom(nr + 1, "", Encoding.ASCII.GetBytes($"q {Zahl(b)} 0 0 {Zahl(h)} 0 {Zahl(hoehe - h)} cm /Bild Do Q\n"));
            aus.Strom(nr + 2, $"/Type /XObject /Subtype /Image /Width {bild.Breite} /Height {bild.Hoehe} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode ", Rgb(bild.Pixel, abbruch));
        }

        aus.Ende(3 + 3 * anzahl);
    }

    private static double Punkte(double pixel) => pixel * 72 / 96;

    /// <summary>Eine Zahl in der Form der PDF: ohne Exponent, höchstens drei Nachkommastellen.</summary>
    private static string Zahl(double wert) => wert.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Die Pixel über Weiß gelegt als RGB-Bytes, mit Deflate gepackt.</summary>
    private static byte[] Rgb(uint[] pixel, CancellationToken abbruch)
    {
        using var gepackt = new MemoryStream();
        using (var z = new ZLibStream(gepackt, CompressionLevel.Fastest, true))
        {
            var zeile = new byte[3 * 4096];
            for (int i = 0; i < pixel.Length; i += 4096)
            {
                abbruch.ThrowIfCancellationRequested();
                int n = Math.Min(4096, pixel.Length - i);
                for (int j = 0; j < n; j++)
                {
                    // Vormultipliziert über Weiß: Farbe + (255 − Alpha).
                    uint p = pixel[i + j];
                    uint weiss = 255 - (p >> 24);
                    zeile[3 * j] = (byte)Math.Min(255, ((p >> 16) & 0xFF) + weiss);
                    zeile[3 * j + 1] = (byte)Math.Min(255, ((p >> 8) & 0xFF) + weiss);
                    zeile[3 * j + 2] = (byte)Math.Min(255, (p & 0xFF) + weiss);
                }

                z.Write(zeile, 0, 3 * n);
            }
        }

        return gepackt.ToArray();
    }

    /// <summary>Schreibt die Objekte und merkt sich ihre Stellen für die Querverweistabelle.</summary>
    private sealed class Ausgabe(Stream ziel)
    {
        private readonly List<long> _stellen = [0];
        private long _stelle;

        public void Text(string text) => Bytes(Encoding.Latin1.GetBytes(text));

        public void Objekt(int nr, string inhalt)
        {
            Beginne(nr);
            Text($"{inhalt}\nendobj\n");
        }

        public void Strom(int nr, string woerterbuch, byte[] daten)
        {
            Beginne(nr);
            Text($"<< {woerterbuch}/Length {daten.Length} >>\nstream\n");
            Bytes(daten);
            Text("\nendstream\nendobj\n");
        }

        public void Ende(int anzahl)
        {
            long xref = _stelle;
            var text = new StringBuilder($"xref\n0 {anzahl}\n0000000000 65535 f \n");
            for (int i = 1; i < anzahl; i++)
            {
                text.Append(CultureInfo.InvariantCulture, $"{_stellen[i]:D10} 00000 n \n");
            }

            text.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {anzahl} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Text(text.ToString());
        }

        private void Beginne(int nr)
        {
            _stellen.Add(_stelle);
            Text($"{nr} 0 obj\n");
        }

        private void Bytes(ReadOnlySpan<byte> daten)
        {
            ziel.Write(daten);
            _stelle += daten.Length;
        }
    }
}
