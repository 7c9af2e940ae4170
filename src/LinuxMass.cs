using Wellavik.UI.Hosts.Plattform;
namespace Wellavik.UI.Hosts.Linux;
/// <summary>Rechnet ausgelesene Maßwerte der Linux-Ausprägung in begrenzte Maßstäbe und Kanten um.</summary>
internal static class LinuxMass
{
    /// <summary><c>Xft.dpi</c> aus den X-Ressourcen → Maßstab (96 dpi = 1); fehlt der Eintrag oder ist er unlesbar, bleibt 1.</summary>
    public static double AusXftDpi(string? ressourcen)
    {
        // Without resources the scale stays 1, meaning 96 dpi.
        if (string.IsNullOrEmpty(ressourcen)) return 1;
        const string Anfang = "Xft.dpi:"; // trifft "Xft.dpi: 192" wie "Xft.dpi:\t150".
        int zeilen = 0;
        foreach (var roh in ressourcen.AsSpan().EnumerateLines())
        {
            // Uses the same line cap as the ini reader.
            if (++zeilen > LinuxDarstellung.MaxZeilen) break;
            var zeile = roh.Trim();
            if (!zeile.StartsWith(Anfang, StringComparison.Ordinal)) continue;
            // Returns on the first matching line even if it fails to parse, so later entries never
            // count. E.g. 144 dpi gives 1.5 before limiting.
            return double.TryParse(zeile[Anfang.Length..].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dpi) ? Plattformmass.Begrenze(dpi / 96d) : 1; // nur der erste Eintrag zählt.
        }
        // No Xft.dpi line was found within the limit.
        return 1;
    }
    /// <summary>Fraktionaler Skalenwert in 120steln (Maßstab 150&#160;% = 180) → begrenzter Maßstab.</summary>
    public static double AusFraktional(uint wert) => Plattformmass.Begrenze(wert / 120d);
    /// <summary>Klammert eine Pixelkante auf 1 bis 16384.</summary>
    public static int Kante(int pixel) => Math.Clamp(pixel, 1, 16384);
    /// <summary>Ganzzahliger Maßstab, mindestens 1, begrenzt.</summary>
    public static double AusGanzzahl(int wert) => Plattformmass.Begrenze(Math.Max(wert, 1));
}
