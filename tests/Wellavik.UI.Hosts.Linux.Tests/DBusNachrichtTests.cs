/*
 * Checks the D-Bus wire layer on plain byte arrays: a header and body written with DBusSchreiber
 * are read back through DBusNachricht.VersucheLesen and DBusLeser, and broken headers and bodies
 * must throw DBusFormatException. Other tests cover the line-based handshake in DBusAnmeldung and
 * how a unix socket path is picked from an address list. The helper Roh builds a raw header by
 * hand, so each case can break exactly one rule.
 */
using Wellavik.UI.Hosts.Linux.DBus;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Die Regeln der Nachrichten, des Rumpflesers, der Anmeldung und der Adressen.</summary>
public sealed class DBusNachrichtTests
{
    [Fact]
    public void DBusNachricht_KommtAbUngeraderStelleWiederHeraus()
    {
        // The body is a string, then an array of structs, then an int32. Each struct holds a name,
        // a signature and a value of that signature, so 8-byte doubles and 8-aligned structs
        // inside the array exercise alignment.
        var rumpf = new DBusSchreiber();
        rumpf.String("eins");
        // BeginneFeld returns a mark for the array's length slot, and BeendeFeld closes it with
        // that mark. Nested arrays are closed innermost first, liste before feld.
        var feld = rumpf.BeginneFeld(8);
        rumpf.Struktur();
        rumpf.String("farbe");
        rumpf.Signatur("(ddd)");
        rumpf.Struktur();
        rumpf.Double(1);
        rumpf.Double(0.5);
        rumpf.Double(0);
        rumpf.Struktur();
        rumpf.String("uris");
        rumpf.Signatur("as");
        var liste = rumpf.BeginneFeld(4);
        rumpf.String("a");
        rumpf.BeendeFeld(liste);
        rumpf.BeendeFeld(feld);
        rumpf.Int32(-7);
        // Every header field is set, even Fehlername on a signal, so each field code makes a round
        // trip.
        var n = new DBusNachricht
        {
            Art = DBusArt.Signal, Flags = 1, Nummer = 9, AntwortAuf = 4, Ziel = ":1.4", Pfad = "/a/b",
            Schnittstelle = "x.Y", Methode = "Z", Fehlername = "x.F", Signatur = "sa{sv}i", Deskriptoren = 2,
        };
        var kopf = new DBusSchreiber();
        n.Schreibe(kopf, rumpf.Daten);
        // Three bytes before the message: alignment must count from the message, not the buffer.
        var puffer = new byte[kopf.Laenge + 3];
        kopf.Daten.CopyTo(puffer.AsSpan(3));
        // Every shorter prefix must give false rather than throw, because a stream may so far hold
        // only part of a message.
        for (int laenge = 0; laenge < kopf.Laenge; laenge++)
            Assert.False(DBusNachricht.VersucheLesen(puffer, 3, laenge, 1 << 20, out _, out _));

        Assert.True(DBusNachricht.VersucheLesen(puffer, 3, kopf.Laenge, 1 << 20, out var g, out int belegt));
        Assert.Equal(kopf.Laenge, belegt);
        Assert.Equal((DBusArt.Signal, (byte)1, 9u, 4u, ":1.4", "/a/b", "x.Y", "Z", "x.F", "sa{sv}i", 2u),
            (g.Art, g.Flags, g.Nummer, g.AntwortAuf, g.Ziel, g.Pfad, g.Schnittstelle, g.Methode, g.Fehlername, g.Signatur, g.Deskriptoren));
        // The buffer is cleared before the body is read, so the kept message must not depend on
        // it.
        var behalten = g.Behalte();
        Array.Clear(puffer);
        var l = behalten.Leser();
        Assert.Equal("eins", l.String());
        int ende = l.Feld(8);
        // Each element is skipped generically: Ueberspringe reads one value of the signature the
        // element itself carries. Ending exactly on ende shows reader and writer count padding
        // alike.
        while (l.Stelle < ende)
        {
            l.Struktur();
            l.String();
            l.Ueberspringe(l.Signatur());
        }
        Assert.Equal(ende, l.Stelle);
        Assert.Equal(-7, l.Int32());
    }

    [Theory]
    [InlineData("ordnung")]
    [InlineData("version")]
    [InlineData("nummer")]
    [InlineData("groesse")]
    [InlineData("feldart")]
    [InlineData("pflichtfeld")]
    public void DBusNachricht_UngueltigerKopfWirft(string fehler)
    {
        // Each case breaks one rule of Roh's header: a byte order other than 'l', version 2,
        // serial 0, a path typed "s" instead of "o", or a method call without its member field.
        byte[] roh = fehler switch
        {
            "ordnung" => Roh(ordnung: (byte)'B'),
            "version" => Roh(version: 2),
            "nummer" => Roh(nummer: 0),
            "feldart" => Roh(pfadArt: "s"),
            "pflichtfeld" => Roh(mitMethode: false),
            _ => Roh(),
        };
        // For "groesse" the message is intact, but the size limit is one byte below its length.
        int max = fehler == "groesse" ? roh.Length - 1 : 1 << 20;
        Assert.Throws<DBusFormatException>(() => DBusNachricht.VersucheLesen(roh, 0, roh.Length, max, out _, out _));
    }

    [Fact]
    public void DBusNachricht_UnbekannteArtUndFelderWerdenUebergangen()
    {
        // Type 9 is unknown and has no member field, yet it reads without throwing. The
        // required-field check does not apply, field 42 is skipped and the path still comes
        // through.
        byte[] roh = Roh(art: 9, mitMethode: false);
        Assert.True(DBusNachricht.VersucheLesen(roh, 0, roh.Length, 1 << 20, out var n, out int belegt));
        Assert.Equal((DBusArt.Ungueltig, roh.Length, "/p"), (n.Art, belegt, n.Pfad));
    }

    [Theory]
    [InlineData("wahrheit")]
    [InlineData("nullbyte")]
    [InlineData("utf8")]
    [InlineData("textlaenge")]
    [InlineData("feldlaenge")]
    [InlineData("signatur")]
    [InlineData("tiefe")]
    public void DBusLeser_UngueltigerRumpfWirft(string fehler)
    {
        var w = new DBusSchreiber();
        Action<DBusLeser> lies = l => l.String();
        switch (fehler)
        {
        // A boolean travels as uint32, and only 0 or 1 is allowed.
        case "wahrheit": w.UInt32(2); lies = l => l.Bool(); break;
        // Length 1 means one byte plus a terminating null, but the byte after 'a' is 'b'.
        case "nullbyte": w.UInt32(1); w.Byte((byte)'a'); w.Byte((byte)'b'); break;
        case "utf8": w.UInt32(1); w.Byte(0xFF); w.Byte(0); break;
        case "textlaenge": w.UInt32(100); w.Byte(0); break;
        // The array claims 64 bytes, but only 4 follow.
        case "feldlaenge": w.UInt32(64); w.UInt32(1); lies = l => l.Feld(4); break;
        case "signatur": w.Signatur("iz"); lies = l => l.Signatur(); break;
        // Seventy nested variants, each carrying the next one's signature, must throw for depth
        // instead of being followed.
        case "tiefe":
            for (int i = 0; i < 70; i++) w.Signatur("v");
            w.Signatur("i");
            w.Int32(1);
            lies = l => l.Ueberspringe("v");
            break;
        }
        var leser = new DBusLeser(w.Daten.ToArray(), 0, w.Laenge);
        Assert.Throws<DBusFormatException>(() => lies(leser));
    }

    [Fact]
    public void DBusAnmeldung_HandeltDeskriptorenAus()
    {
        // Beginn sends the leading null byte and EXTERNAL with the uid in the hex form the
        // mechanism uses.
        byte[] begin = "BEGIN\r\n"u8.ToArray();
        Assert.Equal("\0AUTH EXTERNAL 31303030\r\n"u8.ToArray(), DBusAnmeldung.Beginn(1000));
        var mit = new DBusAnmeldung(true);
        // "OK 1234" has no line end yet, so nothing is answered and vorn stays 0.
        Assert.Null(mit.Nimm("OK 1234"u8, out int vorn));
        Assert.Equal(0, vorn);
        // "OK 1234\r\n" is 9 bytes, so vorn is 9 and "AGREE" waits for the next call. Because
        // descriptors were wanted, the answer asks for them instead of sending BEGIN.
        Assert.Equal("NEGOTIATE_UNIX_FD\r\n"u8.ToArray(), mit.Nimm("OK 1234\r\nAGREE"u8, out vorn));
        Assert.Equal((9, false), (vorn, mit.Fertig));
        Assert.Equal(begin, mit.Nimm("AGREE_UNIX_FD\r\n"u8, out _));
        Assert.Equal((true, true), (mit.Fertig, mit.Deskriptoren));

        // An ERROR to the descriptor request still ends with BEGIN, just without descriptors.
        var verweigert = new DBusAnmeldung(true);
        verweigert.Nimm("OK 1\r\n"u8, out _);
        Assert.Equal(begin, verweigert.Nimm("ERROR kein Bedarf\r\n"u8, out _));
        Assert.Equal((true, false), (verweigert.Fertig, verweigert.Deskriptoren));

        var ohne = new DBusAnmeldung(false);
        Assert.Equal(begin, ohne.Nimm("OK 1\r\n"u8, out _));
        Assert.Equal((true, false), (ohne.Fertig, ohne.Deskriptoren));
    }

    [Theory]
    [InlineData("REJECTED EXTERNAL\r\n")]
    [InlineData("DATA 00\r\n")]
    [InlineData(null)]
    public void DBusAnmeldung_AblehnungWirft(string? zeile)
    {
        // For null the input is 20000 zero bytes with no line end, which must throw instead of
        // waiting for more.
        byte[] eingang = zeile != null ? System.Text.Encoding.ASCII.GetBytes(zeile) : new byte[20000];
        Assert.Throws<DBusFormatException>(() => new DBusAnmeldung(true).Nimm(eingang, out _));
    }

    /// <summary>
    /// Percent escapes are decoded, and an abstract socket gets a leading null character. Keys may
    /// come in any order, entries without path or abstract are passed over, and with no such entry
    /// the result is null.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("unix:path=/tmp/a%20b,guid=1", "/tmp/a b")]
    [InlineData("tcp:host=h,port=1;unix:abstract=/tmp/dbus-x", "\0/tmp/dbus-x")]
    [InlineData("unix:tmpdir=/tmp;unix:guid=2,path=/run/bus", "/run/bus")]
    [InlineData("tcp:host=h,port=1", null)]
    public void DBusAdresse_FindetDenUnixPfad(string? adressen, string? pfad)
        => Assert.Equal(pfad, DBusAdresse.UnixPfad(adressen));

    /// <summary>Eine Nachricht ohne Rumpf mit Pfad, Methode und einem unbekannten Feld.</summary>
    private static byte[] Roh(byte ordnung = (byte)'l', byte art = 1, byte version = 1, uint nummer = 1,
        string pfadArt = "o", bool mitMethode = true)
    {
        // Layout: byte order, type, flags, version, body length 0 and serial, then the field
        // array. Each field struct holds a code, a signature and the value.
        var w = new DBusSchreiber();
        w.Byte(ordnung);
        w.Byte(art);
        w.Byte(0);
        w.Byte(version);
        w.UInt32(0);
        w.UInt32(nummer);
        var felder = w.BeginneFeld(8);
        w.Struktur();
        w.Byte(1);
        w.Signatur(pfadArt);
        w.String("/p");
        if (mitMethode)
        {
            w.Struktur();
            w.Byte(3);
            w.Signatur("s");
            w.String("M");
        }
        w.Struktur();
        // Code 42 is no defined header field; its a{sv} value gives the reader something nested to
        // skip.
        w.Byte(42);
        w.Signatur("a{sv}");
        var liste = w.BeginneFeld(8);
        w.Struktur();
        w.String("k");
        w.VarianteInt32(3);
        w.BeendeFeld(liste);
        w.BeendeFeld(felder);
        // The header is padded to a multiple of 8, where the empty body would begin.
        w.Richte(8);
        return w.Daten.ToArray();
    }
}
