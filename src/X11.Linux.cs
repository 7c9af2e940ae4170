/*
 * Declares the native entry points into the X11 client library and its shared-memory extension,
 * and turns window-manager state atoms into a WindowState and back into add/remove actions. The
 * bindings are thin: callers pass the display handle from an open connection and window ids as
 * nuint, and they release whatever the library hands back, such as atom names and property data
 * through Free or graphics contexts through FreeGC. Aus reads an atom list whose atom values the
 * caller supplies, and Nachrichten returns the action pairs for moving to a given state.
 */
using System.Runtime.InteropServices;

using Wellavik.UI.Controls;
using Wellavik.UI.Hosts;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class X11
{
	/// <summary>
	/// The runtime's native loader probes platform name variants, so this bare name resolves to the
	/// shared X11 client library.
	/// </summary>
	private const string Bibliothek = "libX11";
	/// <summary>
	/// The MIT-SHM functions (the XShm entry points) live in this separate extension library, not
	/// in libX11.
	/// </summary>
	private const string Ext = "libXext";

	public const int BildDatenVersatz = 16;

	/// <summary>
	/// Closing the display frees every window, GC and other resource created through it, so no
	/// handle from this connection may be used afterwards.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCloseDisplay")]
	public static extern int CloseDisplay(nint display);

	/// <summary>
	/// Returns the socket file descriptor, which can be polled so the thread waits for input
	/// without blocking inside NextEvent.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XConnectionNumber")]
	public static extern int ConnectionNumber(nint display);

	[DllImport(Bibliothek, EntryPoint = "XDefaultScreen")]
	public static extern int DefaultScreen(nint display);

	/// <summary>
	/// Xlib's Window and Atom are C unsigned long, which is pointer-sized on 64-bit Linux, so ids
	/// are declared as nuint.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XRootWindow")]
	public static extern nuint RootWindow(nint display, int bildschirm);

	[DllImport(Bibliothek, EntryPoint = "XDefaultVisual")]
	public static extern nint DefaultVisual(nint display, int bildschirm);

	[DllImport(Bibliothek, EntryPoint = "XDefaultDepth")]
	public static extern int DefaultDepth(nint display, int bildschirm);

	/// <summary>
	/// Border and background are pixel values, also unsigned long. The window stays invisible until
	/// MapWindow and reports nothing until SelectInput sets a mask.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCreateSimpleWindow")]
	public static extern nuint CreateSimpleWindow(
		nint display,
		nuint eltern,
		int x,
		int y,
		uint breite,
		uint hoehe,
		uint rand,
		nuint randFarbe,
		nuint hintergrund);

	[DllImport(Bibliothek, EntryPoint = "XDestroyWindow")]
	public static extern int DestroyWindow(nint display, nuint fenster);

	/// <summary>
	/// The event mask is a C long, so nint keeps its width.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSelectInput")]
	public static extern int SelectInput(nint display, nuint fenster, nint maske);

	/// <summary>
	/// Requests are buffered on the client side and reach the server only after Flush, Sync,
	/// Pending or an event read.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XMapWindow")]
	public static extern int MapWindow(nint display, nuint fenster);

	[DllImport(Bibliothek, EntryPoint = "XMoveWindow")]
	public static extern int MoveWindow(nint display, nuint fenster, int x, int y);

	[DllImport(Bibliothek, EntryPoint = "XResizeWindow")]
	public static extern int ResizeWindow(nint display, nuint fenster, uint breite, uint hoehe);

	/// <summary>
	/// Needs the screen number because Xlib asks the window manager through a message sent to that
	/// screen's root window.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XIconifyWindow")]
	public static extern int IconifyWindow(nint display, nuint fenster, int bildschirm);

	/// <summary>
	/// Returns 0 when the two windows are on different screens; kind receives the child window that
	/// contains the point, or 0 if there is none.
	/// </summary>
	[LibraryImport(Bibliothek, EntryPoint = "XTranslateCoordinates")]
	public static partial int TranslateCoordinates(nint display, nuint von, nuint nach, int x, int y, out int zielX, out int zielY, out nuint kind);

	[DllImport(Bibliothek, EntryPoint = "XSetTransientForHint")]
	public static extern int SetTransientForHint(nint display, nuint fenster, nuint besitzer);

	/// <summary>
	/// The returned string is allocated by Xlib and must be released with Free.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XGetAtomName")]
	public static extern unsafe byte* GetAtomName(nint display, nuint atom);

	/// <summary>
	/// protokolle points to anzahl atoms. Listing WM_DELETE_WINDOW makes the window manager send a
	/// ClientMessage on close instead of destroying the window.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSetWMProtocols")]
	public static extern unsafe int SetWMProtocols(nint display, nuint fenster, nuint* protokolle, int anzahl);

	/// <summary>
	/// Also flushes output. A nonzero count means NextEvent will not block.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XPending")]
	public static extern int Pending(nint display);

	[DllImport(Bibliothek, EntryPoint = "XNextEvent")]
	public static extern unsafe int NextEvent(nint display, XEreignis* ereignis);

	/// <summary>
	/// Removes only the first matching event for that window and returns 0 at once when none is
	/// queued, so it never waits.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCheckTypedWindowEvent")]
	public static extern unsafe int CheckTypedWindowEvent(nint display, nuint fenster, int typ, XEreignis* ereignis);

	/// <summary>
	/// weiter is the propagate flag, and maske picks which clients selecting those events on the
	/// target window receive it.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSendEvent")]
	public static extern unsafe int SendEvent(nint display, nuint fenster, int weiter, nint maske, XEreignis* ereignis);

	[DllImport(Bibliothek, EntryPoint = "XFlush")]
	public static extern int Flush(nint display);

	/// <summary>
	/// Unlike Flush, this waits until the server has processed every request; a nonzero verwerfen
	/// also drops all queued events.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSync")]
	public static extern int Sync(nint display, int verwerfen);

	[DllImport(Bibliothek, EntryPoint = "XFree")]
	public static extern unsafe int Free(void* daten);

	/// <summary>
	/// A zero mask with null values yields a GC with default settings.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCreateGC")]
	public static extern nint CreateGC(nint display, nuint zeichenflaeche, nuint maske, nint werte);

	[DllImport(Bibliothek, EntryPoint = "XFreeGC")]
	public static extern int FreeGC(nint display, nint gc);

	/// <summary>
	/// The image wraps daten without copying it. A zeilenBytes of 0 lets Xlib compute the row
	/// stride from width, depth and the padding in auffuellen.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCreateImage")]
	public static extern nint CreateImage(
		nint display,
		nint visual,
		uint tiefe,
		int format,
		int versatz,
		nint daten,
		uint breite,
		uint hoehe,
		int auffuellen,
		int zeilenBytes);

	/// <summary>
	/// Copies a width-by-height rectangle from image position (qx,qy) to drawable position (zx,zy),
	/// sending the pixels over the connection.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XPutImage")]
	public static extern int PutImage(
		nint display,
		nuint zeichenflaeche,
		nint gc,
		nint bild,
		int qx,
		int qy,
		int zx,
		int zy,
		uint breite,
		uint hoehe);

	/// <summary>
	/// format is bits per element (8, 16 or 32) and anzahl counts elements, not bytes. With format
	/// 32, each element is a C long, so 8 bytes on 64-bit Linux.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XChangeProperty")]
	public static extern unsafe int ChangeProperty(
		nint display,
		nuint fenster,
		nuint eigenschaft,
		nuint typ,
		int format,
		int modus,
		void* daten,
		int anzahl);

	/// <summary>
	/// versatz and laenge are in 32-bit units. rest receives the bytes left unread, and daten is
	/// Xlib memory that must be released with Free.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XGetWindowProperty")]
	public static extern unsafe int GetWindowProperty(
		nint display,
		nuint fenster,
		nuint eigenschaft,
		nint versatz,
		nint laenge,
		int loeschen,
		nuint gewuenscht,
		nuint* typ,
		int* format,
		nuint* anzahl,
		nuint* rest,
		byte** daten);

	/// <summary>
	/// The server ignores the request if zeit is older than the current ownership, so
	/// GetSelectionOwner shows whether it took effect.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSetSelectionOwner")]
	public static extern int SetSelectionOwner(nint display, nuint auswahl, nuint besitzer, nuint zeit);

	[DllImport(Bibliothek, EntryPoint = "XGetSelectionOwner")]
	public static extern nuint GetSelectionOwner(nint display, nuint auswahl);

	/// <summary>
	/// Asynchronous: the owner answers with a SelectionNotify event, after which the result sits in
	/// eigenschaft on anfrager.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XConvertSelection")]
	public static extern int ConvertSelection(
		nint display,
		nuint auswahl,
		nuint ziel,
		nuint eigenschaft,
		nuint anfrager,
		nuint zeit);

	/// <summary>
	/// A nonzero result means the input method consumed the event and it must not be handled
	/// further.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XFilterEvent")]
	public static extern unsafe int FilterEvent(XEreignis* ereignis, nuint fenster);

	[DllImport(Bibliothek, EntryPoint = "XLookupKeysym")]
	public static extern unsafe nuint LookupKeysym(XTastenEreignis* ereignis, int index);

	[DllImport(Bibliothek, EntryPoint = "XLookupString")]
	public static extern unsafe int LookupString(
		XTastenEreignis* ereignis,
		byte* puffer,
		int laenge,
		nuint* symbol,
		nint zustand);

	/// <summary>
	/// When status reports buffer overflow, the return value is the required byte count and the
	/// call must be repeated with a larger buffer.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "Xutf8LookupString")]
	public static extern unsafe int Utf8LookupString(
		nint ic,
		XTastenEreignis* ereignis,
		byte* puffer,
		int laenge,
		nuint* symbol,
		int* status);

	[DllImport(Bibliothek, EntryPoint = "XOpenIM")]
	public static extern nint OpenIM(nint display, nint datenbank, nint name, nint klasse);

	[DllImport(Bibliothek, EntryPoint = "XCloseIM")]
	public static extern int CloseIM(nint im);

	/// <summary>
	/// The C function takes name/value pairs terminated by a null pointer; this signature fixes
	/// three pairs, with ende as the terminator.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XCreateIC")]
	public static extern unsafe nint CreateIC(nint im, byte* n1, nint w1, byte* n2, nuint w2, byte* n3, nuint w3, nint ende);

	[DllImport(Bibliothek, EntryPoint = "XDestroyIC")]
	public static extern void DestroyIC(nint ic);

	[DllImport(Bibliothek, EntryPoint = "XSetICFocus")]
	public static extern void SetICFocus(nint ic);

	[DllImport(Bibliothek, EntryPoint = "XUnsetICFocus")]
	public static extern void UnsetICFocus(nint ic);

	[DllImport(Bibliothek, EntryPoint = "XResourceManagerString")]
	public static extern unsafe byte* ResourceManagerString(nint display);

	/// <summary>
	/// Makes held keys send repeated KeyPress events without synthetic KeyRelease events between
	/// them; unterstuetzt receives whether the server agreed.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XkbSetDetectableAutoRepeat")]
	public static extern unsafe int XkbSetDetectableAutoRepeat(nint display, int erkennbar, int* unterstuetzt);

	/// <summary>
	/// Takes a native function pointer and returns the previous handler. The target must stay
	/// callable for as long as it is installed.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSetErrorHandler")]
	public static extern nint SetErrorHandlerZeiger(nint behandler);

	/// <summary>
	/// Xlib exits the process after this handler returns, so it is the last point to react to a
	/// lost connection.
	/// </summary>
	[DllImport(Bibliothek, EntryPoint = "XSetIOErrorHandler")]
	public static extern nint SetIOErrorHandlerZeiger(nint behandler);

	/// <summary>
	/// Returns 0 when the server lacks the extension, for example over a remote connection where no
	/// memory can be shared.
	/// </summary>
	[DllImport(Ext, EntryPoint = "XShmQueryExtension")]
	public static extern int ShmQueryExtension(nint display);

	[DllImport(Ext, EntryPoint = "XShmCreateImage")]
	public static extern unsafe nint ShmCreateImage(
		nint display,
		nint visual,
		uint tiefe,
		int format,
		nint daten,
		XShmSegment* segment,
		uint breite,
		uint hoehe);

	/// <summary>
	/// The server maps the segment only after processing this request, so a Sync before the first
	/// ShmPutImage confirms the attach.
	/// </summary>
	[DllImport(Ext, EntryPoint = "XShmAttach")]
	public static extern unsafe int ShmAttach(nint display, XShmSegment* segment);

	[DllImport(Ext, EntryPoint = "XShmDetach")]
	public static extern unsafe int ShmDetach(nint display, XShmSegment* segment);

	/// <summary>
	/// A nonzero ereignis asks the server for a completion event once it has read the pixels; the
	/// buffer must not be rewritten before then.
	/// </summary>
	[DllImport(Ext, EntryPoint = "XShmPutImage")]
	public static extern int ShmPutImage(
		nint display,
		nuint zeichenflaeche,
		nint gc,
		nint bild,
		int qx,
		int qy,
		int zx,
		int zy,
		uint breite,
		uint hoehe,
		int ereignis);
}

/// <summary>Das Fenstererscheinungsbild aus den über die Zustandsatome gelesenen <c>_NET_WM_STATE</c>-Atomen.</summary>
internal static class X11Zustand
{
	/// <summary>
	/// Der Zustand aus der über die Atome gelesenen <c>_NET_WM_STATE</c>-Liste; senkrecht und
	/// waagrecht maximiert zusammen heißen der Maximale Zustand.
	/// </summary>
	public static WindowState Aus(ReadOnlySpan<nuint> atome, nuint maxSenkrecht, nuint maxWaagrecht, nuint verborgen, nuint vollbild)
	{
		// Both axes must be seen before the loop ends, because the atoms may arrive in any order.
		bool senkrecht = false, waagrecht = false, voll = false;
		foreach (var a in atome)
		{
			// Hidden beats every other atom. For example, the list [maxSenkrecht, vollbild,
			// verborgen] returns Minimized as soon as verborgen appears.
			if (a == verborgen) return WindowState.Minimized;
			if (a == vollbild) voll = true;
			if (a == maxSenkrecht) senkrecht = true;
			if (a == maxWaagrecht) waagrecht = true;
		}
		// Fullscreen wins over maximized. Only one maximized axis counts as normal size; for
		// example, vertical alone gives Normal.
		return voll ? WindowState.Fullscreen : (senkrecht && waagrecht ? WindowState.Maximized : WindowState.Normal);
	}

	/// <summary>
	/// Die <c>_NET_WM_STATE</c>-Aenderungen (Aktion 0 entfernen/1 hinzufuegen, Vollbild statt der beiden Maximal-Atome), die den Fenstererscheinungszustand setzen:
	/// der Maximale Zustand, Vollbild, Normalgroesse, sonst keine.
	/// </summary>
	public static System.ValueTuple<int, bool>[] Nachrichten(WindowState zustand) => zustand switch
	{
		WindowState.Fullscreen => [(1, true)],
		WindowState.Maximized => [(0, true), (1, false)],
		WindowState.Normal => [(0, true), (0, false)],
		_ => [],
	};
}
