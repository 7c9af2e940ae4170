/*
 * Maps a key event's keysym and evdev code to a Key value, and modifier codes to ModifierKeys.
 * Taste tries the keysym table first and uses the evdev table only when the keysym gives Key.None.
 * Every method is a stateless switch, so calls can come in any order, and codes missing from a
 * table give Key.None or ModifierKeys.Keine.
 */
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Linux;

// Übersetzung der Linux-Taste in Key-Werte. Die Tabellen sind die
// üblichen evdev-Tastennummern und X-Tastensymbole.
internal static class LinuxTasten
{
	// Der X-Sitzung übergeordnete Codes fangen bei 8 an (evdev ist 0-basiert).
	public const uint X11Versatz = 8;

	/// <summary>
	/// AusEvdev matches 0-based evdev numbers, so a keycode taken from X must have X11Versatz
	/// subtracted before it is passed here.
	/// </summary>
	public static Key Taste(uint keysym, uint evdev)
	{
		// Example: keysym 0x61 gives Key.A directly. Keysym 0 matches no arm and gives Key.None,
		// so the result comes from AusEvdev(evdev), which can itself be Key.None.
		var taste = AusSymbol(keysym);
		return taste == Key.None ? AusEvdev(evdev) : taste;
	}

	/// <summary>
	/// The range arms add an offset to a base member, so they depend on Key declaring those members
	/// in consecutive order: keysym 0x35 gives Key.Nummer0 + 5, and 0xFFC0 gives Key.F1 + 2. Upper-
	/// and lower-case letters land on the same Key, and several keysyms share one Key (0xFF50 and
	/// 0xFF95 both give Key.Pos1), so the mapping cannot be reversed.
	/// </summary>
	public static Key AusSymbol(uint keysym) => keysym switch
	{
		>= 0x30 and <= 0x39 => Key.Nummer0 + (byte)(keysym - 0x30),
		>= 0x41 and <= 0x5A => Key.A + (byte)(keysym - 0x41),
		>= 0x61 and <= 0x7A => Key.A + (byte)(keysym - 0x61),
		0x20 => Key.Leertaste,
		0xFF08 => Key.Zurueck,
		0xFF09 or 0xFE20 => Key.Tab,
		0xFF0D or 0xFF8D => Key.Eingabe,
		0xFF13 => Key.Pause,
		0xFF14 => Key.Rollen,
		0xFF15 => Key.Druck,
		0xFF1B => Key.Escape,
		0xFF50 => Key.Pos1,
		0xFF51 => Key.LinksPfeil,
		0xFF52 => Key.ObenPfeil,
		0xFF53 => Key.RechtsPfeil,
		0xFF54 => Key.UntenPfeil,
		0xFF55 => Key.BildHoch,
		0xFF56 => Key.BildRunter,
		0xFF57 => Key.Ende,
		0xFF61 => Key.Druck,
		0xFF63 => Key.Einfuegen,
		0xFF67 => Key.Kontextmenue,
		0xFF7F => Key.NumFeststelltaste,
		0xFF95 => Key.Pos1,
		0xFF96 => Key.LinksPfeil,
		0xFF97 => Key.ObenPfeil,
		0xFF98 => Key.RechtsPfeil,
		0xFF99 => Key.UntenPfeil,
		0xFF9A => Key.BildHoch,
		0xFF9B => Key.BildRunter,
		0xFF9C => Key.Ende,
		0xFF9E => Key.Einfuegen,
		0xFF9F => Key.Entf,
		0xFFAA => Key.NumStern,
		0xFFAB => Key.NumPlus,
		0xFFAC => Key.NumTrenner,
		0xFFAD => Key.NumMinus,
		0xFFAE => Key.NumPunkt,
		0xFFAF => Key.NumSchraeg,
		>= 0xFFB0 and <= 0xFFB9 => Key.Num0 + (byte)(keysym - 0xFFB0),
		>= 0xFFBE and <= 0xFFD5 => Key.F1 + (byte)(keysym - 0xFFBE),
		0xFFE1 => Key.ShiftLinks,
		0xFFE2 => Key.ShiftRechts,
		0xFFE3 => Key.StrgLinks,
		0xFFE4 => Key.StrgRechts,
		0xFFE5 => Key.Feststelltaste,
		0xFFE7 or 0xFFE9 => Key.AltLinks,
		0xFFE8 or 0xFFEA => Key.AltGr,
		0xFFEB => Key.LogoLinks,
		0xFFEC => Key.LogoRechts,
		0xFFFF => Key.Entf,
		0xFE03 => Key.AltGr,
		_ => Key.None
	};

	// Die Stellungstasten als ModifierKeys; linke und rechte Taste ergeben
	// denselben Wert.
	public static ModifierKeys Modifikator(uint code) => code switch
	{
		42 or 54 => ModifierKeys.Shift,
		29 or 97 => ModifierKeys.Control,
		56 or 100 => ModifierKeys.Alt,
		125 or 126 => ModifierKeys.Logo,
		_ => ModifierKeys.Keine
	};

	// evdev-Tastennummern einer PC-Tastatur; was hier fehlt, bleibt Key.None.
	public static Key AusEvdev(uint code) => code switch
	{
		1 => Key.Escape,
		>= 2 and <= 10 => Key.Nummer1 + (byte)(code - 2),
		11 => Key.Nummer0,
		12 => Key.Minus,
		13 => Key.Gleich,
		14 => Key.Zurueck,
		15 => Key.Tab,
		16 => Key.Q,
		17 => Key.W,
		18 => Key.E,
		19 => Key.R,
		20 => Key.T,
		21 => Key.Y,
		22 => Key.U,
		23 => Key.I,
		24 => Key.O,
		25 => Key.P,
		26 => Key.Eckig_links,
		27 => Key.Eckig_rechts,
		28 => Key.Eingabe,
		29 => Key.StrgLinks,
		30 => Key.A,
		31 => Key.S,
		32 => Key.D,
		33 => Key.F,
		34 => Key.G,
		35 => Key.H,
		36 => Key.J,
		37 => Key.K,
		38 => Key.L,
		39 => Key.Semikolon,
		40 => Key.Hochkomma,
		41 => Key.Akzent,
		42 => Key.ShiftLinks,
		43 => Key.Backslash,
		44 => Key.Z,
		45 => Key.X,
		46 => Key.C,
		47 => Key.V,
		48 => Key.B,
		49 => Key.N,
		50 => Key.M,
		51 => Key.Komma,
		52 => Key.Punkt,
		53 => Key.Slash,
		54 => Key.ShiftRechts,
		55 => Key.NumStern,
		56 => Key.AltLinks,
		57 => Key.Leertaste,
		58 => Key.Feststelltaste,
		>= 59 and <= 68 => Key.F1 + (byte)(code - 59),
		69 => Key.NumFeststelltaste,
		70 => Key.Rollen,
		71 => Key.Num7,
		72 => Key.Num8,
		73 => Key.Num9,
		74 => Key.NumMinus,
		75 => Key.Num4,
		76 => Key.Num5,
		77 => Key.Num6,
		78 => Key.NumPlus,
		79 => Key.Num1,
		80 => Key.Num2,
		81 => Key.Num3,
		82 => Key.Num0,
		83 => Key.NumPunkt,
		86 => Key.Oem102,
		87 => Key.F11,
		88 => Key.F12,
		96 => Key.Eingabe,
		97 => Key.StrgRechts,
		98 => Key.NumSchraeg,
		99 => Key.Druck,
		100 => Key.AltGr,
		102 => Key.Pos1,
		103 => Key.ObenPfeil,
		104 => Key.BildHoch,
		105 => Key.LinksPfeil,
		106 => Key.RechtsPfeil,
		107 => Key.Ende,
		108 => Key.UntenPfeil,
		109 => Key.BildRunter,
		110 => Key.Einfuegen,
		111 => Key.Entf,
		119 => Key.Pause,
		125 => Key.LogoLinks,
		126 => Key.LogoRechts,
		127 => Key.Kontextmenue,
		>= 183 and <= 194 => Key.F13 + (byte)(code - 183),
		_ => Key.None
	};
}
