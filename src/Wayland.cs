using System.Runtime.InteropServices;

using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Ein Argument einer Protokollnachricht:

/// eine Ganzzahl mit Vorzeichen, eine Zahl ohne Vorzeichen oder ein Zeiger.

/// <para>In libwayland ist das eine Vereinigung; hier mit überlappenden Feldern nachgebildet.</para></summary>

[StructLayout(LayoutKind.Explicit, Size = 8)]

internal struct WlArg
{
    /// <summary>Die Ganzzahl mit Vorzeichen.</summary>
    [FieldOffset(0)] public int I;

    /// <summary>Die Zahl ohne Vorzeichen.</summary>
    [FieldOffset(0)] public uint  U;

    /// <summary>Der Zeiger.</summary>
    [FieldOffset(0)] public nint P;

    /// <summary>Macht eine <see cref="WlArg"/> aus einer Ganzzahl.</summary>
    public static WlArg Int(int wert) => new() { I = wert };

    /// <summary>Macht eine <see cref="WlArg"/> aus einer Zahl ohne Vorzeichen.</summary>
    public static WlArg UInt(uint wert) => new() { U = wert };

    /// <summary>Macht eine <see cref="WlArg"/> aus einem Zeiger.</summary>
    public static WlArg Zeiger(nint wert) => new() { P = wert };
}

/// <summary>Generierte P/Invoke-Aufrufe gegen libwayland-client und libwayland-cursor.</summary>

[SupportedOSPlatform("linux")]

internal static partial class Wayland

{

    /// <summary>
    /// Unversioned library name, resolved by the native loader at the first call.
    /// </summary>
    private const string Client = "libwayland-client";

    private const string Cursor = "libwayland-cursor";



    /// <summary>Das <c>destroy</c>-Flag aus <c>wayland-client-protocol</c>.</summary>

    public const uint Zerstoere = 1;



    /// <summary>Verbindet mit dem Compositor; <see langword="null"/> nimmt <c>$WAYLAND_DISPLAY</c>, 0 heißt: keiner erreichbar.</summary>
    [LibraryImport(Client, EntryPoint = "wl_display_connect", StringMarshalling = StringMarshalling.Utf8)]

    public static partial nint DisplayConnect(string? name);



    [LibraryImport(Client, EntryPoint = "wl_display_disconnect")]

    public static partial void DisplayDisconnect(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_get_fd")]

    public static partial int DisplayGetFd(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_dispatch_pending")]

    public static partial int DisplayDispatchPending(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_prepare_read")]

    public static partial int DisplayPrepareRead(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_read_events")]

    public static partial int DisplayReadEvents(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_cancel_read")]

    public static partial void DisplayCancelRead(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_flush")]

    public static partial int DisplayFlush(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_roundtrip")]

    public static partial int DisplayRoundtrip(nint display);



    [LibraryImport(Client, EntryPoint = "wl_display_get_error")]

    public static partial int DisplayGetError(nint display);



    /// <summary>
    /// Arguments must be a WlArg array with one 8-byte slot per request argument, matching the C
    /// union layout.
    /// </summary>
    [LibraryImport(Client, EntryPoint = "wl_proxy_marshal_array_flags")]

    public static unsafe partial nint ProxyMarshalArrayFlags(

        IntPtr proxy,

        uint opcode,

        WlInterface* schnittstelle,

        uint version,

        uint flags,

        WlArg* argumente);



    /// <summary>
    /// The listener is a table of function pointers that must stay valid for as long as the proxy
    /// can deliver events.
    /// </summary>
    [LibraryImport(Client, EntryPoint = "wl_proxy_add_listener")]

    public static unsafe partial int ProxyAddListener(nint proxy, nint* listener, nint daten);



    [LibraryImport(Client, EntryPoint = "wl_proxy_destroy")]

    public static partial void ProxyDestroy(nint proxy);



    [LibraryImport(Client, EntryPoint = "wl_proxy_get_version")]

    public static partial uint ProxyGetVersion(nint proxy);



    /// <summary>Lädt ein Zeigerthema; <see langword="null"/> nimmt das Standardthema.</summary>
    [LibraryImport(Cursor, EntryPoint = "wl_cursor_theme_load", StringMarshalling = StringMarshalling.Utf8)]

    public static partial nint CursorThemeLoad(string? name, int groesse, nint shm);



    /// <summary>Der Zeiger des Themas zum Namen; <see langword="null"/>, wenn es ihn nicht hat.</summary>
    [LibraryImport(Cursor, EntryPoint = "wl_cursor_theme_get_cursor", StringMarshalling = StringMarshalling.Utf8)]

    public static unsafe partial WlCursor* CursorThemeGetCursor(nint thema, string name);



    [LibraryImport(Cursor, EntryPoint = "wl_cursor_theme_destroy")]

    public static partial void CursorThemeDestroy(nint thema);



    [LibraryImport(Cursor, EntryPoint = "wl_cursor_image_get_buffer")]

    public static unsafe partial nint CursorImageGetBuffer(WlCursorImage* bild);



    /// <summary>Schickt eine Anfrage; mit einer Schnittstelle entsteht dabei ein neuer Proxy, der zurückkommt (sonst 0).</summary>

    ///
    /// <param name="version">Die Version des neuen Proxys; 0 nimmt die des sendenden.</param>

    public static unsafe nint Sende(nint proxy, uint opcode, WlInterface* schnittstelle, ReadOnlySpan<WlArg> argumente, uint flags = 0, uint version = 0)

    {

        // libwayland writes the new proxy into the new_id slot, so the arguments go through a
        // writable copy.
        Span<WlArg> kopie = stackalloc WlArg[argumente.Length];

        argumente.CopyTo(kopie);

        if (schnittstelle != null && version == 0)
            version = ProxyGetVersion(proxy);

        fixed (WlArg* a = kopie)
            return ProxyMarshalArrayFlags(proxy, opcode, schnittstelle, version, flags, a);

    }



    /// <summary>Schickt das zerstörende Kommando, sofern ein Proxy vorhanden ist.</summary>

    ///
    /// <param name="proxy">Der Proxy.</param>

    /// <param name="opcode">Der Opcode des zerstörenden Kommandos.</param>

    public static unsafe void SendeZerstoerend(nint proxy, uint opcode)

    {

        // A null proxy is skipped, so callers may destroy objects that were never created.
        if (proxy == 0)
            return;


        // The flags value 1 equals Zerstoere, so the request is marked as destroying. The proxy
        // must not be used after this call.
        Sende(proxy, opcode, null, default, 1, 0);

    }

}
