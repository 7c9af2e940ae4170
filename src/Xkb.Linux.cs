/*
 * Binds the xkbcommon functions that build a keymap from text, track modifier and group state,
 * turn key codes into keysyms and UTF-8 text, and run compose sequences, plus a helper that
 * chooses the locale name for the compose table. The objects form a chain: a context creates the
 * keymap, the keymap creates a state, and the context together with the locale yields a compose
 * table that creates a compose state. Each object has its matching unref here.
 */
using System.Runtime.InteropServices;
namespace Wellavik.UI.Hosts.Linux;

using static X11;
using static Xkb;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class Xkb
{
	private const string Bibliothek = "libxkbcommon";

	/// <summary>
	/// Selects the textual keymap format for KeymapNewFromBuffer.
	/// </summary>
	public const int FormatTextV1 = 1;

	/// <summary>
	/// Effective modifiers combine depressed, latched and locked ones.
	/// </summary>
	public const int ModsEffektiv = 1 << 3;

	/// <summary>
	/// The four compose status values follow the library's enum order: nothing, composing,
	/// composed, cancelled.
	/// </summary>
	public const int ComposeNichts = 0;

	public const int ComposeLaeuft = 1;

	public const int ComposeFertig = 2;

	public const int ComposeAbgebrochen = 3;

	[LibraryImport(Bibliothek, EntryPoint = "xkb_context_new")]
	public static partial nint ContextNew(int flags);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_context_unref")]
	public static partial void ContextUnref(nint kontext);

	/// <summary>
	/// Returns 0 when the buffer does not parse as a keymap.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_keymap_new_from_buffer")]
	public static unsafe partial nint KeymapNewFromBuffer(nint kontext, byte* puffer, nuint laenge, int format, int flags);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_keymap_unref")]
	public static partial void KeymapUnref(nint belegung);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_keymap_key_repeats")]
	public static partial int KeymapKeyRepeats(nint belegung, uint taste);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_new")]
	public static partial nint StateNew(nint belegung);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_unref")]
	public static partial void StateUnref(nint zustand);

	/// <summary>
	/// Replaces the state's masks wholesale instead of applying key events, so the caller supplies
	/// all six values each time.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_update_mask")]
	public static partial int StateUpdateMask(nint zustand, uint gedrueckt, uint verriegelt, uint gesperrt, uint gGruppe, uint vGruppe, uint gruppe);

	/// <summary>
	/// 1, wenn der benannte Modifikator in der Art (etwa <see cref="ModsEffektiv"/>) gilt, 0 wenn nicht, -1 für einen unbekannten Namen.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_mod_name_is_active", StringMarshalling = StringMarshalling.Utf8)]
	public static partial int StateModNameIsActive(nint zustand, string name, int art);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_key_get_one_sym")]
	public static partial uint StateKeyGetOneSym(nint zustand, uint taste);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_state_key_get_utf8")]
	public static unsafe partial int StateKeyGetUtf8(nint zustand, uint taste, byte* puffer, nuint groesse);

	/// <summary>
	/// Die Compose-Tabelle zum Gebietsschema; 0, wenn es keine gibt.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_table_new_from_locale", StringMarshalling = StringMarshalling.Utf8)]
	public static partial nint ComposeTableNewFromLocale(nint kontext, string gebietsschema, int flags);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_table_unref")]
	public static partial void ComposeTableUnref(nint tabelle);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_new")]
	public static partial nint ComposeStateNew(nint tabelle, int flags);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_unref")]
	public static partial void ComposeStateUnref(nint zustand);

	/// <summary>
	/// Keysyms that cannot take part in a sequence, such as modifiers, are ignored and leave the
	/// status unchanged.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_feed")]
	public static partial int ComposeStateFeed(nint zustand, uint symbol);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_reset")]
	public static partial void ComposeStateReset(nint zustand);

	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_get_status")]
	public static partial int ComposeStateGetStatus(nint zustand);

	/// <summary>
	/// Like snprintf, returns the full length, so a value of groesse or more means the text was cut
	/// off.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "xkb_compose_state_get_utf8")]
	public static unsafe partial int ComposeStateGetUtf8(nint zustand, byte* puffer, nuint groesse);

	/// <summary>
	/// Uses the POSIX precedence LC_ALL, then LC_CTYPE, then LANG, skipping empty values. With
	/// LC_ALL empty and LANG=de_DE.UTF-8 it returns de_DE.UTF-8, and with none set it returns "C".
	/// </summary>
	public static string Gebietsschema()
	{
		ReadOnlySpan<string> namen = ["LC_ALL", "LC_CTYPE", "LANG"];
		foreach (var name in namen)
		{
			var wert = Environment.GetEnvironmentVariable(name);
			if (!string.IsNullOrEmpty(wert)) return wert;
		}
		return "C";
	}
}
