using System;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>
/// Das Lesen eines Rumpfs in kleiner Endform. Die Stelle und die Ausrichtung zählen ab dem Anfang des Rumpfs;
/// jeder Überlauf und jeder ungültige Wert wirft <see cref="DBusFormatException"/>.
/// </summary>
internal sealed class DBusLeser
{
    /// <summary>Die Obergrenze der Schachtelung von Feldern, Strukturen und Varianten.</summary>
    private const int MaxTiefe = 64;

    private static readonly UTF8Encoding Utf8 = new(false, true);

    private readonly byte[] _puffer;
    private readonly int _anfang;
    private readonly int _ende;

    public DBusLeser(byte[] puffer, int anfang, int laenge, int stelle = 0)
    {
        _puffer = puffer;
        _anfang = anfang;
        _ende = laenge;
        Stelle = stelle;
    }

    /// <summary>Die Stelle des nächsten Bytes, vom Anfang des Rumpfs gezählt.</summary>
    public int Stelle { get; private set; }

    public byte Byte() => Nimm(1, 1)[0];

    public bool Bool() => UInt32() switch
    {
        0 => false,
        1 => true,
        var w => throw new DBusFormatException($"Wahrheitswert {w}."),
    };

    public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Nimm(4, 4));

    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Nimm(4, 4));

    public double Double() => BinaryPrimitives.ReadDoubleLittleEndian(Nimm(8, 8));

    /// <summary>Ein Text oder Objektpfad: Länge, UTF-8, Nullbyte.</summary>
    public string String()
    {
        uint laenge = UInt32();
        if (laenge >= (uint)(_ende - Stelle)) throw new DBusFormatException("Text über das Ende der Nachricht.");
        var bytes = Nimm(1, (int)laenge + 1);
        if (bytes[(int)laenge] != 0) throw new DBusFormatException("Text ohne Nullbyte.");
        try { return Utf8.GetString(bytes.Slice(0, (int)laenge)); }
        catch (DecoderFallbackException) { throw new DBusFormatException("Text ist kein UTF-8."); }
    }

    /// <summary>Eine Signatur: ein Byte Länge, die Zeichen, Nullbyte; geprüft.</summary>
    public string Signatur()
    {
        int laenge = Byte();
        var bytes = Nimm(1, laenge + 1);
        if (bytes[laenge] != 0) throw new DBusFormatException("Signatur ohne Nullbyte.");
        string signatur = Encoding.Latin1.GetString(bytes.Slice(0, laenge));
        DBusSignatur.ValidiereAlle(signatur);
        return signatur;
    }

    /// <summary>Der Anfang einer Struktur oder eines Wörterbucheintrags.</summary>
    public void Struktur() => Richte(8);

    /// <summary>Liest die Länge eines Felds und richtet auf die Elemente aus; gibt die Stelle hinter dem Feld.</summary>
    public int Feld(int elementAusrichtung)
    {
        uint laenge = UInt32();
        Richte(elementAusrichtung);
        if (laenge > (uint)(_ende - Stelle)) throw new DBusFormatException("Feld über das Ende der Nachricht.");
        return Stelle + (int)laenge;
    }

    /// <summary>
    /// Überspringt je einen Wert für jeden vollständigen Typ der Signatur; <paramref name="tiefe"/> ist die
    /// Schachtelung, in der der Wert schon steht.
    /// </summary>
    public void Ueberspringe(string signatur, int tiefe = 0)
    {
        DBusSignatur.ValidiereAlle(signatur);
        int i = 0;
        while (i < signatur.Length) Ueberspringe(signatur, ref i, tiefe);
    }

    private void Ueberspringe(string sig, ref int i, int tiefe)
    {
        if (tiefe >= MaxTiefe) throw new DBusFormatException("Zu tief verschachtelt.");
        char z = sig[i++];
        switch (z)
        {
        case 'y': Nimm(1, 1); return;
        case 'b': Bool(); return;
        case 'n' or 'q': Nimm(2, 2); return;
        case 'i' or 'u' or 'h': Nimm(4, 4); return;
        case 'x' or 't' or 'd': Nimm(8, 8); return;
        case 's' or 'o': String(); return;
        case 'g': Signatur(); return;
        case 'v':
        {
            string innen = Signatur();
            DBusSignatur.ValidiereEinen(innen);
            int j = 0;
            Ueberspringe(innen, ref j, tiefe + 1);
            return;
        }
        case 'a':
        {
            // The length tells where the array ends, so its elements need not be read one by one.
            Stelle = Feld(Ausrichtung(sig[i]));
            DBusSignatur.UeberspringeTyp(sig, ref i);
            return;
        }
        case '(' or '{':
        {
            // The signature is valid, so the closing bracket is there.
            Richte(8);
            char schluss = z == '(' ? ')' : '}';
            while (sig[i] != schluss) Ueberspringe(sig, ref i, tiefe + 1);
            i++;
            return;
        }
        default:
            throw new DBusFormatException($"Unbekannte Art „{z}“ in der Signatur.");
        }
    }

    private static int Ausrichtung(char art) => art switch
    {
        'y' or 'g' or 'v' => 1,
        'n' or 'q' => 2,
        'x' or 't' or 'd' or '(' or '{' => 8,
        _ => 4,
    };

    private void Richte(int ausrichtung)
    {
        int ziel = (Stelle + ausrichtung - 1) & ~(ausrichtung - 1);
        if (ziel > _ende) throw new DBusFormatException("Nachricht endet zu früh.");
        Stelle = ziel;
    }

    private ReadOnlySpan<byte> Nimm(int ausrichtung, int anzahl)
    {
        Richte(ausrichtung);
        if (anzahl > _ende - Stelle) throw new DBusFormatException("Nachricht endet zu früh.");
        var bytes = _puffer.AsSpan(_anfang + Stelle, anzahl);
        Stelle += anzahl;
        return bytes;
    }
}
