using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux.Portal;

/// <summary>Das Unterhalten von xdg-desktop-portal: Anfragepfade, Nachrichtenformen, Antworten, Filter und Seiteneinrichtung.</summary>
static class Portalplan
{
    public const string Dienst = "org.freedesktop.portal.Desktop";
    public const string Objekt = "/org/freedesktop/portal/desktop";
    public const string Dateiwahl = "org.freedesktop.portal.FileChooser";
    public const string Anfrage = "org.freedesktop.portal.Request";
    public const string Druck = "org.freedesktop.portal.Print";

    /// <summary>Die höchste Zahl an Dateien, die aus einer Auswahl übernommen wird.</summary>
    public const int MaxDateien = 10000;

    /// <summary>Der Anfragepfad, den das Portal aus dem eigenen Namen und dem <c>handle_token</c> bildet.</summary>
    public static string Anfragepfad(string absender, string token)
        => $"{Objekt}/request/{absender.TrimStart(':').Replace('.', '_')}/{token}";

    /// <summary>Die GTK-Filterform: eine Endung als Muster, <c>*.*</c> als <c>*</c>, Endungen ohne Beachtung der Gross- und Kleinschreibung.</summary>
    public static string Muster(string muster)
    {
        if (muster == "*.*") return "*";
        StringBuilder b = new("*.");
        // Drops the two leading characters "*." and makes each letter a bracket pair; "*.Png"
        // becomes "*.[pP][nN][gG]", so the filter matches the extension in any case.
        foreach (char c in muster.AsSpan(2))
        {
            if (char.IsAsciiLetter(c)) b.Append('[').Append(char.ToLowerInvariant(c)).Append(char.ToUpperInvariant(c)).Append(']');
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Die Optionen einer Datei-Anfrage: Handle-Token, „modal“, Mehrfachwahl, auf Wunsch die Ordnerwahl, die Filter
    /// und der Startordner als nullbeendetes Bytefeld in UTF-8.
    /// </summary>
    public static void OptionenOeffnen(DBusSchreiber w, string token, DateiOeffnenOptionen o, bool ordner)
    {
        (int, int) feld = w.BeginneFeld(8);
        Text(w, "handle_token", token);
        Wahr(w, "modal", true);
        Wahr(w, "multiple", o.Mehrfach);
        if (ordner) Wahr(w, "directory", true);
        Filter(w, o.Dateitypen);
        if (o.Startpfad is string vorschlag) Bytes(w, "current_folder", vorschlag);
        w.BeendeFeld(feld);
    }

    /// <summary>Die Optionen einer Speichern-Anfrage, mit dem Vorschlagsnamen als <c>current_name</c>; die Standardendung tritt an, wo der Vorschlag noch keine zeigt.</summary>
    public static void OptionenSpeichern(DBusSchreiber w, string token, DateiSpeichernOptionen o)
    {
        (int, int) feld = w.BeginneFeld(8);
        Text(w, "handle_token", token);
        Wahr(w, "modal", true);
        Filter(w, o.Dateitypen);
        string vorschlag = o.Vorschlag;
        // Adds the default extension only where the suggestion has a name and no extension;
        // "bericht" with "pdf" becomes "bericht.pdf", while "bericht.txt" stays as it is.
        if (vorschlag.Length > 0 && o.Standardendung.Length > 0 && !Path.HasExtension(vorschlag)) vorschlag += "." + o.Standardendung;
        if (vorschlag.Length > 0) Text(w, "current_name", vorschlag);
        if (o.Startpfad is string pfad) Bytes(w, "current_folder", pfad);
        w.BeendeFeld(feld);
    }

    private static void Text(DBusSchreiber w, string name, string wert)
    {
        w.Struktur();
        w.String(name);
        w.Signatur("s");
        w.String(wert);
    }

    private static void Wahr(DBusSchreiber w, string name, bool wert)
    {
        w.Struktur();
        w.String(name);
        w.Signatur("b");
        w.Bool(wert);
    }

    private static void Bytes(DBusSchreiber w, string name, string pfad)
    {
        w.Struktur();
        w.String(name);
        w.Signatur("ay");
        (int, int) feld = w.BeginneFeld(1);
        // The folder goes as the raw path bytes followed by a terminating zero inside the array,
        // so the zero counts towards the array length written by BeendeFeld.
        w.Bytes(Encoding.UTF8.GetBytes(pfad));
        w.Byte(0);
        w.BeendeFeld(feld);
    }

    private static void Filter(DBusSchreiber w, IReadOnlyList<Dateityp> typen)
    {
        // With no file types, neither "filters" nor "current_filter" is written, and typen[0]
        // further down is never reached on an empty list.
        if (typen.Count == 0) return;
        w.Struktur();
        w.String("filters");
        w.Signatur("a(sa(us))");
        (int, int) feld = w.BeginneFeld(8);
        foreach (Dateityp typ in typen) EinFilter(w, typ);
        w.BeendeFeld(feld);
        w.Struktur();
        w.String("current_filter");
        w.Signatur("(sa(us))");
        // The first type is also the preselected filter; it is written a second time as a single
        // struct, outside the array.
        EinFilter(w, typen[0]);
    }

    /// <summary>Eine Filterregel: eine Bezeichnung, dann je Eintrag ein Art-Schlüssel (0 Muster, 1 MIME-Typ) und ein Wert.</summary>
    private static void EinFilter(DBusSchreiber w, Dateityp t)
    {
        w.Struktur();
        w.String(t.Name);
        (int, int) eintraege = w.BeginneFeld(8);
        foreach (string muster in t.Muster)
        {
            w.Struktur();
            w.UInt32(0);
            w.String(Muster(muster));
        }
        foreach (string mime in t.MimeTypen ?? [])
        {
            if (mime == "*/*") continue;
            w.Struktur();
            w.UInt32(1);
            w.String(mime);
        }
        w.BeendeFeld(eintraege);
    }

    /// <summary>Der Papiername des Portals: die verbreiteten Formate werden benannt, jedes andere mit seinen Massen in Millimetern.</summary>
    public static string Papiername(Seitenformat f) => f.Name switch
    {
        "A3" => "iso_a3",
        "A4" => "iso_a4",
        "A5" => "iso_a5",
        "Letter" => "na_letter",
        "Legal" => "na_legal",

        _ => string.Create(CultureInfo.InvariantCulture, $"custom_{f.BreiteMm:0.##}x{f.HoeheMm:0.##}mm"),
    };

    /// <summary>
    /// Die Seiteneinrichtung je Druck: Name, Anzeigename, Breite und Höhe in Millimetern, vier Ränder zu null und die Ausrichtung.
    /// Die Seite liegt in Pixeln zu 96 je Zoll; quer gelegt tauschen Breite und Höhe.
    /// </summary>
    public static void Papier(DBusSchreiber w, Seiteneinrichtung e)
    {
        (int, int) feld = w.BeginneFeld(8);
        Text(w, "Name", Papiername(e.Format));
        Text(w, "DisplayName", e.Format.Name);
        // Converts pixels at 96 per inch to millimetres: 794 px gives 794 × 25.4 / 96 ≈ 210.08 mm.
        double breite = e.Seite.Width * 25.4 / 96;
        double hoehe = e.Seite.Height * 25.4 / 96;
        // For landscape the sizes are swapped after the conversion, so Width is the long side.
        if (e.Quer) (breite, hoehe) = (hoehe, breite);
        Zahl(w, "Width", System.Math.Round(breite, 2));
        Zahl(w, "Height", System.Math.Round(hoehe, 2));
        foreach (string raender in (ReadOnlySpan<string>)["MarginTop", "MarginBottom", "MarginLeft", "MarginRight"]) Zahl(w, raender, 0);
        Text(w, "Orientation", e.Quer ? "landscape" : "portrait");
        w.BeendeFeld(feld);
    }

    /// <summary>Die Optionen des Druckauftrags: Handle-Token, „modal“ und, falls vorhanden, das Token der vorangegangenen Vorbereitung.</summary>
    public static void DruckOptionen(DBusSchreiber w, string token, uint? druckToken)
    {
        (int, int) feld = w.BeginneFeld(8);
        Text(w, "handle_token", token);
        Wahr(w, "modal", true);
        if (druckToken is { } wert)
        {
            w.Struktur();
            w.String("token");
            w.Signatur("u");
            w.UInt32(wert);
        }
        w.BeendeFeld(feld);
    }

    /// <summary>Die Farbe aus der Antwort des Wähldialogs: drei Fliesskommawerte, je auf den Bereich eines Kanals eingeklemmt.</summary>
    public static (uint Antwort, System.Nullable<Wellavik.UI.Media.Color> Farbe) FarbAntwort(DBusNachricht signal)
    {
        // Any other reply shape is reported as code 2 with no colour, so callers never read a body
        // they cannot parse.
        if (signal.Signatur != "ua{sv}") return (2, null);
        DBusLeser l = signal.Leser();
        uint antwort = l.UInt32();
        System.Nullable<Wellavik.UI.Media.Color> farbe = null;
        int ende = l.Feld(8);
        while (l.Stelle < ende)
        {
            l.Struktur();
            string name = l.String();
            string bau = l.Signatur();
            // Only "color" with exactly three doubles is taken; every other entry is skipped by
            // its signature so the reader stays aligned at the next dict entry.
            if (name == "color" && bau == "(ddd)")
            {
                l.Struktur();
                double rot = l.Double(), gruen = l.Double(), blau = l.Double();
                farbe = Wellavik.UI.Media.Color.FromRgb(Anteil(rot), Anteil(gruen), Anteil(blau));
            }
            else l.Ueberspringe(bau, 0);
        }
        return (antwort, farbe);
    }

    /// <summary>Ein Anteil von 0 bis 1 wird eingeklemmt und auf 0 bis 255 skaliert; <c>NaN</c> und Unendlichkeiten ergeben 0.</summary>
    private static byte Anteil(double wert)
        => double.IsFinite(wert) ? (byte)System.Math.Round(System.Math.Clamp(wert, 0, 1) * 255) : (byte)0;

    /// <summary>Die Antwort der Druckvorbereitung: der Antwortcode und, falls vorhanden, das „token“ der Form „u“.</summary>
    public static (uint Antwort, System.Nullable<uint> Token) DruckAntwort(DBusNachricht signal)
    {
        if (signal.Signatur != "ua{sv}") return (2, null);
        DBusLeser l = signal.Leser();
        uint antwort = l.UInt32();
        System.Nullable<uint> token = null;
        int ende = l.Feld(8);
        while (l.Stelle < ende)
        {
            l.Struktur();
            string name = l.String();
            string bau = l.Signatur();
            // A "token" of any other type is skipped, which leaves Token null.
            if (name == "token" && bau == "u") token = l.UInt32();
            else l.Ueberspringe(bau, 0);
        }
        return (antwort, token);
    }

    private static void Zahl(DBusSchreiber w, string name, double wert)
    {
        w.Struktur();
        w.String(name);
        w.Signatur("d");
        w.Double(wert);
    }

    /// <summary>
    /// Die Antwort einer Dateianfrage: der Antwortcode und die URIs unter dem Schlüssel „uris“, höchstens <see cref="MaxDateien"/>.
    /// </summary>
    public static (uint Antwort, List<string> Uris) Antwort(DBusNachricht signal)
    {
        List<string> uris = new();
        if (signal.Signatur != "ua{sv}") return (2, uris);
        DBusLeser l = signal.Leser();
        uint antwort = l.UInt32();
        int ende = l.Feld(8);
        while (l.Stelle < ende)
        {
            l.Struktur();
            string name = l.String();
            string bau = l.Signatur();
            if (name == "uris" && bau == "as")
            {
                // The "as" array carries a 4-byte alignment; every string is still read past the
                // limit so the reader ends at the array's end.
                int aende = l.Feld(4);
                while (l.Stelle < aende)
                {
                    string uri = l.String();
                    // URIs beyond MaxDateien are read but dropped.
                    if (uris.Count < MaxDateien) uris.Add(uri);
                }
            }
            else l.Ueberspringe(bau, 0);
        }
        return (antwort, uris);
    }

    /// <summary>Aus den URIs die Pfade: nur die der Form <c>file://</c> ohne fremden Wirtsnamen, entschlüsselt und absolut.</summary>
    public static List<string> Pfade(IReadOnlyList<string> uris)
    {
        List<string> pfade = new(uris.Count);
        foreach (string uri in uris)
        {
            if (pfade.Count >= MaxDateien) break;
            if (!System.Uri.TryCreate(uri, System.UriKind.Absolute, out System.Uri? wert) || wert.Scheme != System.Uri.UriSchemeFile) continue;
            // An empty host or "localhost" counts as local; a file URI naming any other host is
            // skipped.
            if (wert.Host.Length > 0 && !string.Equals(wert.Host, "localhost", System.StringComparison.OrdinalIgnoreCase)) continue;
            string pfad = System.Uri.UnescapeDataString(wert.AbsolutePath);
            // Only absolute paths are kept after percent-decoding.
            if (pfad.Length > 0 && pfad[0] == '/') pfade.Add(pfad);
        }
        return pfade;
    }
}
