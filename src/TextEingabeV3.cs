/*
 * Buffers preedit text, its cursor and commit text until Fertig forwards them to the
 * Kompositionsfolge and resets the state. Verlassen discards the state and cancels. Fertig sends
 * the commit first and cancels only when neither text arrived.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Hosts.Linux;

// Reiner Zustand ohne Plattformaufruf: sammelt vorläufigen Text, Übernahme und Cursor
// (in UTF-8-Bytes) eines Text-Eingabe-Ereignisses und gibt sie bei Fertig weiter.
internal sealed class TextEingabeV3
{
	private string? _vorlaeufig;
	private string? _uebernahme;
	private int _cursorBytes = -1;

	public void Vorlaeufig(string text, int cursorAnfang)
	{
		_vorlaeufig = text;
		_cursorBytes = cursorAnfang;
	}

	public void Uebernimm(string text) => _uebernahme = text;

	public void Fertig(Kompositionsfolge folge, long zeit)
	{
		ArgumentNullException.ThrowIfNull(folge);
		var vorlaeufig = _vorlaeufig;
		var uebernahme = _uebernahme;
		var cursorBytes = _cursorBytes;
		_vorlaeufig = _uebernahme = null;
		_cursorBytes = -1;
		if (uebernahme is not null) folge.Uebernimm(uebernahme, zeit, ModifierKeys.Keine);
		if (!string.IsNullOrEmpty(vorlaeufig))
		{
			// A negative cursor stays -1. Otherwise the UTF-8 byte offset is converted to a UTF-16
			// index within the re-encoded preedit text.
			var cursorUtf16 = cursorBytes < 0
				? -1
				: Textumwandlung.Utf16Index(System.Text.Encoding.UTF8.GetBytes(vorlaeufig), cursorBytes);
			folge.Vorlaeufig(vorlaeufig, cursorUtf16, zeit);
		}
		else if (uebernahme is null) folge.Breche(zeit);
	}

	public void Verlassen(Kompositionsfolge folge, long zeit)
	{
		ArgumentNullException.ThrowIfNull(folge);
		_vorlaeufig = _uebernahme = null;
		_cursorBytes = -1;
		folge.Breche(zeit);
	}
}
