using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Ein Bild eines Zeigers: Breite, Höhe, Hotspot, Verzögerung (wl_cursor_image, wayland-cursor.h).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WlCursorImage
{
    /// <summary>
    /// Field order and uint widths must match native wl_cursor_image, since the struct is read
    /// through pointers.
    /// </summary>
    public uint Breite;
    public uint Hoehe;
    public uint HotspotX;
    public uint HotspotY;
    public uint Verzoegerung;
}

/// <summary>
/// Ein Zeiger (wl_cursor, wayland-cursor.h): die Anzahl der Bilder, die Bilder
/// und der Name.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WlCursor
{
    /// <summary>
    /// Bilder points to AnzahlBilder image pointers; Name is a native C string.
    /// </summary>
    public uint AnzahlBilder;
    public unsafe WlCursorImage** Bilder;
    public unsafe byte* Name;
}
