using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Hosts.Linux;

// Textgrenzen der Linux-Seite. Texte kommen als UTF-8 oder Latin-1 und müssen vor der
// Übergabe an Produktlogik kurz und gültig bleiben.
internal static class LinuxText
{
	public const int MaxName = 256;

	// Tastenrückgaben passen meist in einen Stackpuffer, damit Texteingaben
	// nicht im Fensterhost allokieren.
	public const int StartPuffer = 128;
	public const int MaxPuffer = 4096;

	/// <summary>
	/// Returns a byte length, never more than max, that does not split a UTF-8 sequence; bytes[max]
	/// exists because Length &gt; max. Example: max 3 on "aé" plus more (61 C3 A9 ...) keeps 3; if
	/// bytes[3] is a continuation byte the cut walks back to the lead byte.
	/// </summary>
	public static int KuerzeUtf8(ReadOnlySpan<byte> bytes, int max)
	{
		if (max <= 0) return 0;
		// Short input is returned whole without checking that it ends on a character boundary.
		if (bytes.Length <= max) return bytes.Length;
		var schnitt = max;
		// Fortsetzungsbyte 10xxxxxx?
		while (schnitt > 0 && (bytes[schnitt] & 0xC0) == 0x80) schnitt--;
		return schnitt;
	}

	/// <summary>
	/// Cuts at max UTF-16 units but steps back one so a surrogate pair is never split; the result
	/// can be max-1 long.
	/// </summary>
	public static string KuerzeZeichen(string text, int max)
	{
		if (max <= 0) return "";
		if (text.Length <= max) return text;
		var schnitt = max;
		if (char.IsHighSurrogate(text[schnitt - 1]) && char.IsLowSurrogate(text[schnitt])) schnitt--;
		return text[..schnitt];
	}

	public static string? BegrenzeName(string? name) => name is null ? null : KuerzeZeichen(name, MaxName);

	// Tastentext bzw. Clipboard in eine Zeichenkette: erst mit dem Stackpuffer,
	// bei gemeldetem Bedarf einmal mit einem grösseren.
	public static string? LeseEingabe(TextSuche suche, bool utf8)
	{
		Span<byte> start = stackalloc byte[StartPuffer];
		int gelesen = suche(start, out bool zuKlein);
		// Clamp guards against a callback reporting more bytes than the buffer or a negative
		// count.
		if (!zuKlein) return Dekodiere(start[..Math.Clamp(gelesen, 0, start.Length)], utf8);
		// Nicht passend und nicht zu gross: einmal mit der gemeldeten Grösse.
		if (gelesen <= StartPuffer || gelesen > MaxPuffer) return null;
		var puffer = new byte[gelesen];
		gelesen = suche(puffer, out zuKlein);
		// A second "too small" after sizing to the reported need gives null rather than looping.
		return zuKlein ? null : Dekodiere(puffer.AsSpan(0, Math.Clamp(gelesen, 0, puffer.Length)), utf8);
	}

	private static string Dekodiere(ReadOnlySpan<byte> bytes, bool utf8) => utf8
		? Textumwandlung.AusUtf8(bytes, 1 << 20)
		: System.Text.Encoding.Latin1.GetString(bytes);
}
