using System;
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Das Schreiben einer D-Bus-Nachricht in kleiner Endform.</summary>
internal sealed class DBusSchreiber
{
    /// <summary>Die gesetzte Obergrenze je Nachricht.</summary>
    public const int MaxLaenge = 4 * 1024 * 1024;

    private byte[] _puffer = new byte[256];

    public int Laenge { get; private set; }

    public ReadOnlySpan<byte> Daten => _puffer.AsSpan(0, Laenge);

    /// <summary>Leert den Puffer, damit er für eine neue Nachricht verwendet werden kann.</summary>
    public void Leere() => Laenge = 0;

    /// <summary>Die Auffüllung bis zur Stelle der Ausrichtung mit Nullbytes.</summary>
    public void Richte(int ausrichtung)
    {
        // Rounds up to the next multiple; this only works for powers of two, e.g. Laenge 13 with 8
        // gives 16.
        int ziel = (Laenge + ausrichtung - 1) & ~(ausrichtung - 1);
        Platz(ziel - Laenge);
        _puffer.AsSpan(Laenge, ziel - Laenge).Clear();
        Laenge = ziel;
    }

    public void Byte(byte wert)
    {
        Platz(1);
        _puffer[Laenge++] = wert;
    }

    public void Bool(bool wert) => UInt32(wert ? 1u : 0u);

    public void Bytes(ReadOnlySpan<byte> daten)
    {
        Platz(daten.Length);
        daten.CopyTo(_puffer.AsSpan(Laenge));
        Laenge += daten.Length;
    }

    public void Int16(short wert)
    {
        Richte(2);
        Platz(2);
        BinaryPrimitives.WriteInt16LittleEndian(_puffer.AsSpan(Laenge), wert);
        Laenge += 2;
    }

    public void Int32(int wert) => UInt32(unchecked((uint)wert));

    public void UInt32(uint wert)
    {
        Richte(4);
        Platz(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(Laenge), wert);
        Laenge += 4;
    }

    public void Double(double wert)
    {
        Richte(8);
        Platz(8);
        // NaN and infinities are written as 0.
        BinaryPrimitives.WriteDoubleLittleEndian(_puffer.AsSpan(Laenge), double.IsFinite(wert) ? wert : 0);
        Laenge += 8;
    }

    /// <summary>Die Textform: vier Bytes Länge, dann das nullbeendete UTF-8.</summary>
    public void String(string wert)
    {
        int laenge = Encoding.UTF8.GetByteCount(wert);
        UInt32((uint)laenge);
        // The extra byte holds the terminating zero.
        Platz(laenge + 1);
        Encoding.UTF8.GetBytes(wert.AsSpan(), _puffer.AsSpan(Laenge));
        Laenge += laenge;
        _puffer[Laenge++] = 0;
    }

    public void Pfad(string wert) => String(wert);

    public void Signatur(string wert)
    {
        if (wert.Length > 255) throw new DBusFormatException("Signatur länger als 255 Zeichen.");
        Byte((byte)wert.Length);
        Platz(wert.Length + 1);
        // Each char is written as a single byte, which only holds for ASCII signature characters.
        for (int i = 0; i < wert.Length; i++) _puffer[Laenge++] = (byte)wert[i];
        _puffer[Laenge++] = 0;
    }

    /// <summary>
    /// Beginnt ein Feld: ein Platzhalter für die Länge, dann die Ausrichtung auf die Elemente.
    /// Die Marke ist die Stelle der Länge und der Anfang des Inhalts, <see cref="BeendeFeld"/> schreibt die Länge nach.
    /// </summary>
    public (int LaengeStelle, int InhaltAnfang) BeginneFeld(int elementAusrichtung)
    {
        UInt32(0);
        // The length slot is the four bytes just written; any padding after it is not counted in
        // the array length.
        int inhalt = Laenge - 4;
        Richte(elementAusrichtung);
        return (inhalt, Laenge);
    }

    public void BeendeFeld((int LaengeStelle, int InhaltAnfang) marke)
        => BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(marke.LaengeStelle), (uint)(Laenge - marke.InhaltAnfang));

    public void Struktur() => Richte(8);

    /// <summary>Die Variante: erst die Signatur, dann der Wert.</summary>
    public void VarianteString(string wert)
    {
        Signatur("s");
        String(wert);
    }

    public void VarianteInt32(int wert)
    {
        Signatur("i");
        Int32(wert);
    }

    public void VarianteDouble(double wert)
    {
        Signatur("d");
        Double(wert);
    }

    public void VarianteBool(bool wert)
    {
        Signatur("b");
        Bool(wert);
    }

    public void VarianteZweiInt32(int erste, int zweite)
    {
        Signatur("(ii)");
        Struktur();
        Int32(erste);
        Int32(zweite);
    }

    public void VarianteReferenz(string bus, string pfad)
    {
        Signatur("(so)");
        Referenz(bus, pfad);
    }

    /// <summary>Eine Objektreferenz <c>(so)</c>: der Busname und der Objektpfad.</summary>
    public void Referenz(string bus, string pfad)
    {
        Struktur();
        String(bus);
        Pfad(pfad);
    }

    /// <summary>Überschreibt eine Zahl an einer Stelle des Puffers.</summary>
    public void SetzeUInt32(int stelle, uint wert) => BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(stelle), wert);

    /// <summary>
    /// Der Platz für das Angehängte, beschränkt auf die gesetzte Obergrenze; der Puffer wächst dabei mindestens auf das Doppelte.
    /// </summary>
    private void Platz(int mehr)
    {
        // Growth is limited to MaxLaenge; a larger message throws instead of reallocating further.
        if (mehr < 0 || Laenge + mehr > MaxLaenge) throw new DBusFormatException($"Nachricht grösser als {MaxLaenge} Bytes.");
        if (Laenge + mehr <= _puffer.Length) return;
        // Doubling keeps the number of reallocations small: 256 grows to 512 even when only a few
        // bytes are added.
        Array.Resize(ref _puffer, Math.Min(MaxLaenge, Math.Max(_puffer.Length * 2, Laenge + mehr)));
    }
}
