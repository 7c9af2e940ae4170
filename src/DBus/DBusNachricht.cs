using System;
using System.Buffers.Binary;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Eine D-Bus-Nachricht: die Felder des Kopfes und der Rumpf.</summary>
internal sealed class DBusNachricht
{
    /// <summary>Die Nummern der Kopffelder.</summary>
    private const byte FeldPfad = 1, FeldSchnittstelle = 2, FeldMethode = 3, FeldFehlername = 4,
        FeldAntwortAuf = 5, FeldZiel = 6, FeldAbsender = 7, FeldSignatur = 8, FeldDeskriptoren = 9;

    /// <summary>
    /// Der Rumpf einer gelesenen Nachricht liegt im Eingangspuffer; <see cref="Behalte"/> kopiert ihn heraus.
    /// </summary>
    private byte[] _puffer = Array.Empty<byte>();
    private int _rumpf;
    private int _rumpfLaenge;

    public DBusArt Art { get; set; }

    /// <summary>Die Schalter; 1 heißt, dass keine Antwort erwartet wird.</summary>
    public byte Flags { get; set; }

    public uint Nummer { get; set; }
    public uint AntwortAuf { get; set; }
    public string? Ziel { get; set; }
    public string? Absender { get; set; }
    public string? Pfad { get; set; }
    public string? Schnittstelle { get; set; }

    /// <summary>Der Name der Methode oder des Signals.</summary>
    public string? Methode { get; set; }

    public string? Fehlername { get; set; }
    public string Signatur { get; set; } = "";

    /// <summary>Die Zahl der mitgesandten Deskriptoren.</summary>
    public uint Deskriptoren { get; set; }

    /// <summary>Ein neuer Leser am Anfang des Rumpfs.</summary>
    public DBusLeser Leser() => new DBusLeser(_puffer, _rumpf, _rumpfLaenge);

    /// <summary>Eine Kopie mit eigenem Rumpf, die den Eingangspuffer überdauert.</summary>
    public DBusNachricht Behalte()
    {
        var kopie = (DBusNachricht)MemberwiseClone();
        kopie._puffer = _puffer.AsSpan(_rumpf, _rumpfLaenge).ToArray();
        kopie._rumpf = 0;
        return kopie;
    }

    /// <summary>Schreibt die ganze Nachricht, Kopf und Rumpf, in <paramref name="kopf"/>.</summary>
    public void Schreibe(DBusSchreiber kopf, ReadOnlySpan<byte> rumpf)
    {
        DBusSignatur.ValidiereAlle(Signatur);
        kopf.Leere();
        kopf.Byte((byte)'l');
        kopf.Byte((byte)Art);
        kopf.Byte(Flags);
        kopf.Byte(1);
        kopf.UInt32((uint)rumpf.Length);
        kopf.UInt32(Nummer);
        var felder = kopf.BeginneFeld(8);
        Feld(kopf, FeldPfad, "o", Pfad);
        Feld(kopf, FeldSchnittstelle, "s", Schnittstelle);
        Feld(kopf, FeldMethode, "s", Methode);
        Feld(kopf, FeldFehlername, "s", Fehlername);
        Feld(kopf, FeldAntwortAuf, AntwortAuf);
        Feld(kopf, FeldZiel, "s", Ziel);
        if (Signatur.Length > 0)
        {
            kopf.Struktur();
            kopf.Byte(FeldSignatur);
            kopf.Signatur("g");
            kopf.Signatur(Signatur);
        }
        Feld(kopf, FeldDeskriptoren, Deskriptoren);
        kopf.BeendeFeld(felder);
        kopf.Richte(8);
        kopf.Bytes(rumpf);
    }

    private static void Feld(DBusSchreiber kopf, byte nummer, string art, string? wert)
    {
        if (string.IsNullOrEmpty(wert)) return;
        kopf.Struktur();
        kopf.Byte(nummer);
        kopf.Signatur(art);
        kopf.String(wert);
    }

    private static void Feld(DBusSchreiber kopf, byte nummer, uint wert)
    {
        if (wert == 0) return;
        kopf.Struktur();
        kopf.Byte(nummer);
        kopf.Signatur("u");
        kopf.UInt32(wert);
    }

    /// <summary>
    /// Liest eine Nachricht ab <paramref name="start"/>; false, solange sie nicht vollständig da ist.
    /// Eine ungültige oder größere Nachricht als <paramref name="max"/> wirft <see cref="DBusFormatException"/>.
    /// </summary>
    public static bool VersucheLesen(byte[] puffer, int start, int laenge, int max, out DBusNachricht nachricht, out int belegt)
    {
        nachricht = null!;
        belegt = 0;
        if (laenge < 16) return false;
        var k = puffer.AsSpan(start, 16);
        if (k[0] != (byte)'l') throw new DBusFormatException("Nur kleine Endform wird gelesen.");
        if (k[3] != 1) throw new DBusFormatException($"Unbekannte Protokollversion {k[3]}.");
        uint rumpfLaenge = BinaryPrimitives.ReadUInt32LittleEndian(k.Slice(4));
        uint nummer = BinaryPrimitives.ReadUInt32LittleEndian(k.Slice(8));
        long kopfEnde = 16 + (long)BinaryPrimitives.ReadUInt32LittleEndian(k.Slice(12));
        long gesamt = ((kopfEnde + 7) & ~7L) + rumpfLaenge;
        if (gesamt > max) throw new DBusFormatException($"Nachricht grösser als {max} Bytes.");
        if (nummer == 0) throw new DBusFormatException("Nachricht ohne Nummer.");
        if (laenge < gesamt) return false;

        var n = new DBusNachricht
        {
            Art = k[1] is >= 1 and <= 4 ? (DBusArt)k[1] : DBusArt.Ungueltig,
            Flags = k[2],
            Nummer = nummer,
            _puffer = puffer,
            _rumpf = start + (int)(gesamt - rumpfLaenge),
            _rumpfLaenge = (int)rumpfLaenge,
        };
        // The header fields are read like a body that starts at the message start, so alignment
        // counts from there and not from the buffer index.
        var l = new DBusLeser(puffer, start, (int)kopfEnde, 16);
        while (l.Stelle < kopfEnde)
        {
            l.Struktur();
            byte feld = l.Byte();
            string art = l.Signatur();
            string? erwartet = feld switch
            {
                FeldPfad => "o",
                FeldSchnittstelle or FeldMethode or FeldFehlername or FeldZiel or FeldAbsender => "s",
                FeldAntwortAuf or FeldDeskriptoren => "u",
                FeldSignatur => "g",
                0 => throw new DBusFormatException("Kopffeld 0."),
                _ => null,
            };
            if (erwartet == null)
            {
                // Unknown fields are skipped, as the specification asks.
                DBusSignatur.ValidiereEinen(art);
                l.Ueberspringe(art);
                continue;
            }
            if (art != erwartet) throw new DBusFormatException($"Kopffeld {feld} mit Art „{art}“.");
            switch (feld)
            {
            case FeldPfad: n.Pfad = l.String(); break;
            case FeldSchnittstelle: n.Schnittstelle = l.String(); break;
            case FeldMethode: n.Methode = l.String(); break;
            case FeldFehlername: n.Fehlername = l.String(); break;
            case FeldZiel: n.Ziel = l.String(); break;
            case FeldAbsender: n.Absender = l.String(); break;
            case FeldAntwortAuf: n.AntwortAuf = l.UInt32(); break;
            case FeldDeskriptoren: n.Deskriptoren = l.UInt32(); break;
            case FeldSignatur: n.Signatur = l.Signatur(); break;
            }
        }
        bool vollstaendig = n.Art switch
        {
            DBusArt.Methode => n.Pfad != null && n.Methode != null,
            DBusArt.Antwort => n.AntwortAuf != 0,
            DBusArt.Fehler => n.AntwortAuf != 0 && n.Fehlername != null,
            DBusArt.Signal => n.Pfad != null && n.Schnittstelle != null && n.Methode != null,
            _ => true,
        };
        if (!vollstaendig) throw new DBusFormatException($"Pflichtfeld fehlt in einer Nachricht der Art {n.Art}.");
        nachricht = n;
        belegt = (int)gesamt;
        return true;
    }
}
