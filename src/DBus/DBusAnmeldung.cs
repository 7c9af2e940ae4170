using System;
using System.Globalization;
using System.Text;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>
/// Die Anmeldung am Bus (SASL EXTERNAL) Zeile für Zeile, auf Wunsch mit der Abrede über Deskriptoren, bis BEGIN.
/// </summary>
internal sealed class DBusAnmeldung
{
    /// <summary>Längere Zeilen des Busses gelten als ungültig.</summary>
    private const int MaxZeile = 16 * 1024;

    private readonly bool _kannDeskriptoren;

    public DBusAnmeldung(bool kannDeskriptoren) { _kannDeskriptoren = kannDeskriptoren; }

    /// <summary>Ob BEGIN gesendet ist; danach folgen Nachrichten.</summary>
    public bool Fertig { get; private set; }

    /// <summary>Ob der Bus Deskriptoren zugesagt hat.</summary>
    public bool Deskriptoren { get; private set; }

    /// <summary>Das Nullbyte und AUTH EXTERNAL mit der Benutzernummer als hexadezimal geschriebener Dezimaltext.</summary>
    public static byte[] Beginn(uint benutzer)
        => Encoding.ASCII.GetBytes("\0AUTH EXTERNAL "
            + Convert.ToHexStringLower(Encoding.ASCII.GetBytes(benutzer.ToString(CultureInfo.InvariantCulture))) + "\r\n");

    /// <summary>
    /// Nimmt eine Zeile des Busses; <paramref name="vorn"/> sind die verbrauchten Bytes, 0 solange die Zeile
    /// unvollständig ist. Gibt die Bytes, die zu senden sind, oder null.
    /// </summary>
    public byte[]? Nimm(ReadOnlySpan<byte> eingang, out int vorn)
    {
        vorn = 0;
        int ende = eingang.IndexOf("\r\n"u8);
        if (ende > MaxZeile || (ende < 0 && eingang.Length > MaxZeile)) throw new DBusFormatException("Anmeldezeile zu lang.");
        if (ende < 0) return null;
        vorn = ende + 2;
        string zeile = Encoding.ASCII.GetString(eingang.Slice(0, ende));
        int leer = zeile.IndexOf(' ');
        switch (leer < 0 ? zeile : zeile.Substring(0, leer))
        {
        case "OK":
            return _kannDeskriptoren ? "NEGOTIATE_UNIX_FD\r\n"u8.ToArray() : Beginne();
        case "AGREE_UNIX_FD":
            Deskriptoren = true;
            return Beginne();
        case "ERROR":
            return Beginne();
        default:
            throw new DBusFormatException("Der Bus lehnt die Anmeldung ab: " + zeile);
        }
    }

    private byte[] Beginne()
    {
        Fertig = true;
        return "BEGIN\r\n"u8.ToArray();
    }
}
