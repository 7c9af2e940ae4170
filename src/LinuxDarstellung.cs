using System.Globalization;
using Wellavik.UI.Media;
namespace Wellavik.UI.Hosts.Linux;
/// <summary>Die Darstellungssicht der Linux-Ausprägung: Farben, Schrift und Bewegung zu einer von <c>gsettings</c>/Ini-Werten gelesenen Eingabe, ohne einen Strang dafür zu binden.</summary>
internal static class LinuxDarstellung
{
    /// <summary>Obergrenze ausgewerteter Zeilen je Text.</summary>
    public const int MaxZeilen = 10_000;
    /// <summary>Bestimmt das Bedienteil aus <c>XDG_CURRENT_DESKTOP</c>.</summary>
    public static LinuxDesktop Desktop(string? xdgCurrentDesktop)
    {
        // Null or empty yields Unbekannt, so callers fall back to the GNOME defaults in Ermittle.
        if (string.IsNullOrEmpty(xdgCurrentDesktop)) return LinuxDesktop.Unbekannt;
        // The variable is a colon-separated list such as "ubuntu:GNOME"; the first entry naming
        // GNOME or KDE decides, and other entries are skipped.
        foreach (var teil in xdgCurrentDesktop.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (teil.Equals("GNOME", StringComparison.OrdinalIgnoreCase)) return LinuxDesktop.Gnome;
            if (teil.Equals("KDE", StringComparison.OrdinalIgnoreCase)) return LinuxDesktop.Kde;
        }
        return LinuxDesktop.Unbekannt;
    }
    /// <summary>Baut die Darstellung aus den ausgelesenen Werten; die Grundwerte sind die des Bedienteils, ein leerer oder nichtssagender Wert übernimmt sie.</summary>
    public static SystemDarstellung Ermittle(LinuxDesktop desktop,
        (string? Schema, string? Akzentfarbe, string? SchriftName, string? KleinerBildschirm) gsettings,
        string? kdeglobals, string? gtkIni, string? gtkThemeUmgebung, string? animationen = null)
    {
        // Any desktop other than Kde, including Unbekannt, takes the gsettings branch and the
        // GNOME defaults.
        bool kde = desktop == LinuxDesktop.Kde;
        Color akzent = kde ? KdeBlau : GnomeBlau;
        string schriftfamilie = kde ? KdeSchrift : GnomeSchrift;
        bool dunkelmodus = false, mobilKoepfe = false, bewegungVerringert = false;
        // Zuerst die GTK-Ini; die Werte des Bedienteils überschreiben sie danach.
        var gtk = LeseIni(gtkIni, "Settings");
        // The GTK file is read first so that the desktop's own settings below can override it.
        if (gtk.TryGetValue("gtk-application-prefer-dark-theme", out var praeferenz) && (praeferenz == "1" || praeferenz.Equals("true", StringComparison.OrdinalIgnoreCase))) dunkelmodus = true;
        if (gtk.TryGetValue("gtk-theme-name", out var name) && IstDunklesThema(name)) dunkelmodus = true;
        if (gtk.TryGetValue("gtk-font-name", out var fontName) && Familie(fontName) is { Length: > 0 } gtkFont) schriftfamilie = gtkFont;
        // A GTK_THEME value such as "Adwaita:dark" selects the dark variant.
        if (!string.IsNullOrEmpty(gtkThemeUmgebung) && gtkThemeUmgebung.Contains(":dark", StringComparison.OrdinalIgnoreCase)) dunkelmodus = true;
        if (gtk.TryGetValue("gtk-enable-animations", out var animationenIni) && (animationenIni == "0" || animationenIni.Equals("false", StringComparison.OrdinalIgnoreCase))) bewegungVerringert = true;
        if (kde)
        {
            // Only the first value of each key counts, because LeseIni keeps the earliest entry.
            var kdeIni = LeseIni(kdeglobals, "General");
            if (kdeIni.TryGetValue("AccentColor", out var akzentWert) && LeseRgb(akzentWert) is { } rgb) akzent = rgb;
            if (kdeIni.TryGetValue("ColorScheme", out var schemaName) && IstDunklesThema(schemaName)) dunkelmodus = true;
            // The KDE font value is a comma list whose first field is the family, e.g. "Noto
            // Sans,10,-1,5,50" gives "Noto Sans".
            if (kdeIni.TryGetValue("font", out var schriftBeschreibung)) { var familie = LinuxText.BegrenzeName(schriftBeschreibung.Split(',')[0].Trim()); if (familie is { Length: > 0 }) schriftfamilie = familie; }
            // Der Hintergrundton des Fensterbereichs ist der zuverlässige Helligkeits-Fingerabdruck.
            if (LeseIni(kdeglobals, "Colors:Window").TryGetValue("BackgroundNormal", out var fenster) && LeseRgb(fenster) is { } fensterRgb) dunkelmodus = Helligkeit(fensterRgb) < 0.5;
            // Faktor 0 schaltet die KDE-Bewegungen ab.
            if (LeseIni(kdeglobals, "KDE").TryGetValue("AnimationDurationFactor", out var faktor) && double.TryParse(faktor, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f == 0) bewegungVerringert = true;
        }
        else
        {
            // Das Schema "default" übernimmt die bisherige Praeferenz; jedes andere außer "prefer-dark" ist hell.
            var schema = Ohne(gsettings.Schema);
            // An unknown scheme such as "prefer-light" resets an earlier dark result from the GTK
            // file to light; a missing scheme leaves it as it was.
            if (schema is not null) dunkelmodus = schema == "prefer-dark" || (schema == "default" && dunkelmodus);
            if (Ohne(gsettings.Akzentfarbe) is { } akzentName && GnomeAkzent(akzentName) is { } tint) akzent = tint;
            if (Ohne(gsettings.SchriftName) is { } fontDesktop && Familie(fontDesktop) is { Length: > 0 } systemFamilie) schriftfamilie = systemFamilie;
            // Only the exact text "true" switches this on; a missing value turns it off.
            mobilKoepfe = Ohne(gsettings.KleinerBildschirm) == "true";
            if (Ohne(animationen) == "false") bewegungVerringert = true;
        }
        return new SystemDarstellung(akzent, dunkelmodus, mobilKoepfe, schriftfamilie, null, bewegungVerringert);
    }
    /// <summary>GNOME-Akzentname → Farbe. Ein unbekannter Name bleibt <c>null</c>.</summary>
    public static Color? GnomeAkzent(string name) => name switch
    {
        "blue" => GnomeBlau,
        "teal" => Color.FromRgb(33, 144, 164),
        "green" => Color.FromRgb(58, 148, 74),
        "yellow" => Color.FromRgb(200, 136, 0),
        "orange" => Color.FromRgb(237, 91, 0),
        "red" => Color.FromRgb(230, 45, 66),
        "pink" => Color.FromRgb(213, 97, 153),
        "purple" => Color.FromRgb(145, 65, 172),
        "slate" => Color.FromRgb(111, 131, 150),
        _ => null,
    };
    /// <summary>Entfernt den umgebenden Leerraum und die GVariant-Anführungszeichen <c>'…'</c> einer <c>gsettings</c>-Ausgabe; leer → <c>null</c>.</summary>
    public static string? Ohne(string? ausgabe)
    {
        if (ausgabe is null) return null;
        var wert = ausgabe.Trim();
        // GVariant strings are printed as 'value', so 'prefer-dark' becomes prefer-dark; a lone
        // quote is not stripped.
        if (wert.Length >= 2 && wert[0] == '\'' && wert[^1] == '\'') wert = wert[1..^1];
        // An empty result and an empty pair of quotes '' both become null, so callers keep their
        // defaults.
        return wert.Length == 0 ? null : wert;
    }
    /// <summary>Schneidet die Schriftgröße am Ende des Desktop-Beschreibers ab und begrenzt den Rest auf den Namen.</summary>
    public static string? Familie(string beschreibung)
    {
        var wert = beschreibung.Trim();
        // The size is only cut off when the last word parses as a number: "Cantarell 11" gives
        // "Cantarell", but "Noto Sans" stays whole.
        int letzte = wert.LastIndexOf(' ');
        // A position of 0 is skipped, so a value that is only a number is not emptied.
        if (letzte > 0 && double.TryParse(wert.AsSpan(letzte + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) wert = wert[..letzte].TrimEnd();
        return LinuxText.BegrenzeName(wert);
    }
    /// <summary>Liest einen <c>R, G, B</c>-Wert aus kdeglobals; weitere Bauteile werden übergangen.</summary>
    public static Color? LeseRgb(string wert)
    {
        var bauteile = wert.Split(',', StringSplitOptions.TrimEntries);
        // An alpha part or other extra parts are ignored; fewer than three parts, or a part
        // outside 0–255, gives null.
        if (bauteile.Length < 3) return null;
        if (!byte.TryParse(bauteile[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) || !byte.TryParse(bauteile[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) || !byte.TryParse(bauteile[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b)) return null;
        return Color.FromRgb(r, g, b);
    }
    /// <summary>Liest die Einträge eines Ini-Abschnitts; spätere Vorkommen eines Schlüssels überschreiben den früheren nicht.</summary>
    public static Dictionary<string, string> LeseIni(string? text, string abschnitt)
    {
        var werte = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return werte;
        bool hier = false;
        int zeilen = 0;
        foreach (var roh in text.AsSpan().EnumerateLines())
        {
            // Reading stops after MaxZeilen lines, so entries further down are never seen.
            if (++zeilen > MaxZeilen) break;
            var zeile = roh.Trim();
            if (zeile.IsEmpty || zeile[0] == '#' || zeile[0] == ';') continue;
            if (zeile[0] == '[')
            {
                // A header must close with ']' and match the section name exactly with case; "[]"
                // never matches. Any other header ends the current section.
                hier = zeile.Length > 2 && zeile[^1] == ']' && zeile[1..^1].SequenceEqual(abschnitt);
                continue;
            }
            int gleich = zeile.IndexOf('=');
            // A line with no '=' or with an empty key is skipped; values may hold further '='
            // signs.
            if (!hier || gleich <= 0) continue;
            // TryAdd keeps the first entry, so a repeated key cannot override it.
            werte.TryAdd(zeile[..gleich].Trim().ToString(), zeile[(gleich + 1)..].Trim().ToString());
        }
        return werte;
    }
    /// <summary>Meldet ein Thema mit dem Bestandteil "dark" im Namen.</summary>
    private static bool IstDunklesThema(string name) => name.Contains("dark", StringComparison.OrdinalIgnoreCase);
    /// <summary>Relative Helligkeit einer Farbe zwischen 0 und 1.</summary>
    private static double Helligkeit(Color farbe) => (0.2126 * farbe.R + 0.7152 * farbe.G + 0.0722 * farbe.B) / 255d;
    /// <summary>GNOME-Akzentfarbe <c>blue</c> = <c>#3584E4</c>.</summary>
    private static readonly Color GnomeBlau = Color.FromRgb(53, 132, 228);
    /// <summary>KDE-Breeze-Akzentfarbe <c>#3DAEE9</c>.</summary>
    private static readonly Color KdeBlau = Color.FromRgb(61, 174, 233);
    /// <summary>Schriftfamilie von GNOME (Cantarell).</summary>
    private const string GnomeSchrift = "Cantarell";
    /// <summary>Schriftfamilie von KDE (Breeze: Noto Sans).</summary>
    private const string KdeSchrift = "Noto Sans";
}
