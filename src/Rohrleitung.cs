namespace Wellavik.UI.Hosts.Linux;

// Liest eine Rohrleitung mit Gesamtfrist, ohne eigenen Plattformaufruf.
internal static class Rohrleitung
{
	public const int Unterbrochen = -1;
	public const int Fehler = -2;

	// Liest eine Rohrleitung nach der Anforderung bis zum Ende; Warten und Lesen sind Rückrufe
	// (im Host poll(2) und read(2)), damit das Geschäft ohne Plattformaufruf prüfbar ist und die
	// Frist eine Gesamtfrist bleibt.
	public static byte[]? Lese(Func<int, int> warte, RohrLese lese, int max, int fristMs, Func<long> uhr)
	{
		ArgumentNullException.ThrowIfNull(warte);
		ArgumentNullException.ThrowIfNull(lese);
		ArgumentNullException.ThrowIfNull(uhr);
		var ende = uhr() + fristMs;
		var puffer = new byte[Math.Clamp(max, 0, 65536)];
		int schon = 0;
		while (schon < max)
		{
			var noetig = ende - uhr();
			if (noetig <= 0) return null;
			var antwort = warte((int)Math.Min(noetig, int.MaxValue));
			// An interrupted wait is retried with the remaining time instead of being treated as
			// an error.
			if (antwort == Unterbrochen) continue;
			if (antwort == 0) return null;
			// Ein Fehler mitten im Lesen ist kein Ende: nichts zurück statt der halben Bytes.
			if (antwort < 0) return null;
			// Voller Puffer: verdoppeln, höchstens bis max.
			if (schon == puffer.Length) Array.Resize(ref puffer, (int)Math.Min((long)puffer.Length * 2, max));
			var teil = lese(puffer.AsSpan(schon));
			if (teil > 0) schon += teil;
			else if (teil == 0) break;
			else if (teil != Unterbrochen) return null;
		}
		Array.Resize(ref puffer, schon);
		return puffer;
	}
}
