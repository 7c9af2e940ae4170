using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Linux;

// Zeigerwerte von X11 und Wayland: Knöpfe, Rad, Stellungstasten und Touch-Kennungen.
internal static class LinuxZeiger
{
	public const uint MausId = 1;
	/// <summary>
	/// Touch ids start at 100 so they never collide with MausId 1.
	/// </summary>
	public const uint TouchBasis = 100;

	// Wayland meldet das Rad in Bildpunkten (etwa WaylandRaste je Raste) oder als
	// value120 (120 je Raste); die Rasten werden auf MaxRasten begrenzt.
	public const double WaylandRaste = 10;
	public const double MaxRasten = 1000;

	public const uint ShiftMask = 1u << 0;
	public const uint ControlMask = 1u << 2;
	public const uint Mod1Mask = 1u << 3;    // Alt
	public const uint Mod4Mask = 1u << 6;    // Logo
	public const uint Button1Mask = 1u << 8;
	public const uint Button2Mask = 1u << 9;
	public const uint Button3Mask = 1u << 10;

	/// <summary>
	/// Wayland wl_fixed is 24.8 fixed point: 512 becomes 2.0.
	/// </summary>
	public static double AusFixed(int wert) => wert / 256.0;

	public static ZeigerTasten TasteAusEvdev(uint code) => code switch
	{
		0x110 => ZeigerTasten.Primaer, // BTN_LEFT
		0x111 => ZeigerTasten.Rechts, // BTN_RIGHT
		0x112 => ZeigerTasten.Mitte, // BTN_MIDDLE
		0x113 or 0x116 => ZeigerTasten.Seite1, // BTN_SIDE / BTN_BACK
		0x114 or 0x115 => ZeigerTasten.Seite2, // BTN_EXTRA / BTN_FORWARD
		_ => ZeigerTasten.Keine
	};

	public static ZeigerTasten TasteAusX11(uint knopf) => knopf switch
	{
		1 => ZeigerTasten.Primaer,
		2 => ZeigerTasten.Mitte,
		3 => ZeigerTasten.Rechts,
		8 => ZeigerTasten.Seite1,
		9 => ZeigerTasten.Seite2,
		_ => ZeigerTasten.Keine
	};

	// Knöpfe 4 bis 7 sind in X11 das Rad: 4/5 senkrecht, 6/7 waagrecht.
	public static bool RadAusX11(uint knopf, out double radX, out double radY)
	{
		radX = radY = 0;
		switch (knopf)
		{
			case 4: radY = 1; return true;
			case 5: radY = -1; return true;
			// Buttons 6 and 7 give -1 and +1 on X, the reverse sign convention of 4 and 5 on Y.
			case 6: radX = -1; return true;
			case 7: radX = 1; return true;
			default: return false;
		}
	}

	public static bool RadAusWayland(uint achse, double wert, bool wert120, out double radX, out double radY)
	{
		radX = radY = 0;
		// Only axis 0 (vertical) and 1 (horizontal) are taken; NaN or infinity is rejected so it
		// cannot reach the clamp.
		if (double.IsFinite(wert) is false || achse > 1) return false;
		// Example: value120 of 240 gives 2 notches, pixel value 25 gives 2.5; the clamp keeps a
		// hostile value within ±1000.
		var schritte = Math.Clamp(wert / (wert120 ? 120 : WaylandRaste), -MaxRasten, MaxRasten);
		// Wayland vertical is positive downward, so it is negated to match X button 4 = +1.
		if (achse == 0) radY = -schritte;
		else radX = schritte;
		return true;
	}

	public static ModifierKeys ModifikatorenAusX11(uint zustand)
	{
		var mod = ModifierKeys.Keine;
		if ((zustand & ShiftMask) != 0) mod |= ModifierKeys.Shift;
		if ((zustand & ControlMask) != 0) mod |= ModifierKeys.Control;
		if ((zustand & Mod1Mask) != 0) mod |= ModifierKeys.Alt;
		if ((zustand & Mod4Mask) != 0) mod |= ModifierKeys.Logo;
		return mod;
	}

	// Die Knöpfe, die der Zeiger in dem Stand trägt, der beim Knopfereignis
	// mitkommt: gedrückt den Knopf dazu, losgelassen den des losgelassenen
	// Knopfs weg (das Ereignis trägt ihn noch im Stand).
	public static ZeigerTasten TastenNachX11(uint zustand, uint knopf, bool gedrueckt)
	{
		var tasten = ZeigerTasten.Keine;
		if ((zustand & Button1Mask) != 0) tasten |= ZeigerTasten.Primaer;
		if ((zustand & Button2Mask) != 0) tasten |= ZeigerTasten.Mitte;
		if ((zustand & Button3Mask) != 0) tasten |= ZeigerTasten.Rechts;
		var sonder = TasteAusX11(knopf);
		// Only the button of this event is added or removed; the mask bits cover buttons 1 to 3,
		// so side buttons appear only through this step.
		return gedrueckt ? tasten | sonder : tasten & ~sonder;
	}

	// Die vier Stellungstasten als ModifierKeys.
	public static ModifierKeys Modifikatoren(bool umschalt, bool strg, bool alt, bool logo)
	{
		var mod = ModifierKeys.Keine;
		if (umschalt) mod |= ModifierKeys.Shift;
		if (strg) mod |= ModifierKeys.Control;
		if (alt) mod |= ModifierKeys.Alt;
		if (logo) mod |= ModifierKeys.Logo;
		return mod;
	}

	// Touch-Kennungen liegen ab TouchBasis, getrennt von der Maus; negative
	// Kennungen zählen als 0.
	public static uint TouchId(int kennung) => TouchBasis + (uint)Math.Max(kennung, 0);
}
