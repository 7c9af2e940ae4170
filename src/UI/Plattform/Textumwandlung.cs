using System.Text;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>UTF-8 von der Plattform in Zeichenketten.</summary>
public static class Textumwandlung
{
    /// <summary>Dekodiert UTF-8 (Ungültiges wird U+FFFD) und kürzt auf <paramref name="maxZeichen"/> UTF-16-Einheiten, ohne ein Ersatzpaar zu trennen.</summary>
    public static string AusUtf8(ReadOnlySpan<byte> utf8, int maxZeichen)
    {
        if (maxZeichen <= 0) return "";
        var text = Encoding.UTF8.GetString(utf8);
        if (text.Length <= maxZeichen) return text;
        var schnitt = char.IsHighSurrogate(text[maxZeichen - 1]) ? maxZeichen - 1 : maxZeichen;
        return text[..schnitt];
    }

    /// <summary>Dekodiert eine mit NUL beendete UTF-8-Zeichenkette, höchstens <paramref name="maxBytes"/> Bytes, ohne eine Folge zu trennen.</summary>
    public static unsafe string AusUtf8Zeiger(byte* text, int maxBytes)
    {
        int n = 0;
        while (n < maxBytes && text[n] != 0) n++;
        // Ohne NUL bis zur Grenze geht der Text weiter: eine dort angeschnittene Folge fällt ganz weg.
        if (n == maxBytes) while (n > 0 && (text[n] & 0xC0) == 0x80) n--;
        return Encoding.UTF8.GetString(text, n);
    }

    /// <summary>Die Zahl der UTF-16-Einheiten von <c>utf8[..byteVersatz]</c>; der Versatz wird auf die Länge begrenzt.</summary>
    public static int Utf16Index(ReadOnlySpan<byte> utf8, int byteVersatz) =>
        Encoding.UTF8.GetCharCount(utf8[..Math.Clamp(byteVersatz, 0, utf8.Length)]);
}
