using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Cursor aus einem Rasterbild: ein 32-Bit-ARGB-Pixelfeld (vorvervielfacht) sowie der
/// Trefferpunkt. X11 kennt dafür zwei Wege: einen angehängten Pixmap-Cursor (<c>XCreatePixmapCursor</c>,
/// nur zwei Farben plus Maske) und echte Farbe über <c>libXcursor</c>
/// (<c>XcursorImageCreate</c>/<c>LoadCursor</c>). Letzteres wird bevorzugt.</summary>
internal struct XcursorBild
{
    /// <summary>
    /// The field order and the 32-bit widths must match libXcursor's XcursorImage, because the
    /// pointer returned by ImageCreate is read and written through this struct.
    /// </summary>
    public uint Version, Groesse;

    /// <summary>Breite und Höhe in Pixeln.</summary>
    public uint Breite, Hoehe;

    /// <summary>Trefferpunkt.</summary>
    public uint HotspotX, HotspotY;

    /// <summary>Pro Einzelbild; <c>0</c> genügt für einen einzelnen Cursor.</summary>
    public uint Verzoegerung;

    /// <summary>Vorvervielfachtes ARGB in Kuonens Reihenfolge, Zeile für Zeile.</summary>
    public unsafe uint* Pixel;
}

/// <summary>Die Bindung an libXcursor.</summary>
[SupportedOSPlatform("linux")]
internal static partial class Xcursor
{
    /// <summary>
    /// Library names without a version suffix; the runtime's loader resolves them to the installed
    /// shared object.
    /// </summary>
    private const string X11 = "libX11";
    private const string Bibliothek = "libXcursor";

    /// <summary>
    /// Returns a cursor ID that has to be released with FreeCursor.
    /// </summary>
    [LibraryImport(X11, EntryPoint = "XCreateFontCursor")]
    public static partial nuint CreateFontCursor(nint display, uint glyphe);

    [LibraryImport(X11, EntryPoint = "XDefineCursor")]
    public static partial int DefineCursor(nint display, nuint fenster, nuint zeiger);

    [LibraryImport(X11, EntryPoint = "XFreeCursor")]
    public static partial int FreeCursor(nint display, nuint zeiger);

    /// <summary>
    /// Bitmap data for this path is one bit per pixel; the resulting pixmaps are freed with
    /// FreePixmap once the cursor exists.
    /// </summary>
    [LibraryImport(X11, EntryPoint = "XCreateBitmapFromData")]
    public static unsafe partial nuint CreateBitmapFromData(nint display, nuint zeichenflaeche, byte* daten, uint breite, uint hoehe);

    [LibraryImport(X11, EntryPoint = "XCreatePixmapCursor")]
    public static unsafe partial nuint CreatePixmapCursor(
        nint display, nuint quelle, nuint maske, XFarbe* vorne, XFarbe* hinten, uint x, uint y);

    [LibraryImport(X11, EntryPoint = "XFreePixmap")]
    public static partial int FreePixmap(nint display, nuint pixmap);

    /// <summary>
    /// The image is owned by the caller and must be released with ImageDestroy, also after
    /// ImageLoadCursor has built a cursor from it.
    /// </summary>
    [LibraryImport(Bibliothek, EntryPoint = "XcursorImageCreate")]
    public static unsafe partial XcursorBild* ImageCreate(int breite, int hoehe);

    [LibraryImport(Bibliothek, EntryPoint = "XcursorImageDestroy")]
    public static unsafe partial void ImageDestroy(XcursorBild* bild);

    [LibraryImport(Bibliothek, EntryPoint = "XcursorImageLoadCursor")]
    public static unsafe partial nuint ImageLoadCursor(nint display, XcursorBild* bild);

    /// <summary>
    /// The name is a null-terminated byte string, so the caller has to supply the terminating zero.
    /// </summary>
    [LibraryImport(Bibliothek, EntryPoint = "XcursorLibraryLoadCursor")]
    internal static unsafe partial nuint LibraryLoadCursor(nint display, byte* name);

    /// <summary>Lädt einen Zeiger des Themas nach Namen; 0, wenn das Thema ihn nicht kennt.</summary>
    internal static unsafe nuint LibraryLoadCursor(nint display, string name)
    {
        fixed (byte* n = System.Text.Encoding.UTF8.GetBytes(name + "\0"))
            return LibraryLoadCursor(display, n);
    }
}
