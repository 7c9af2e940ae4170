using System.Runtime.Versioning;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
///     Themenzeiger auf Anfrage: Standardformen werden je Art nur einmal geholt
///     (XCURSOR_SIZE/XCURSOR_THEME, libX11-Cursorfont als Rueckfall), Eigenzeiger aus Rohbild.
///     Beim Dispose werden sie alle freigegeben.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed unsafe class X11Zeiger(nint display, nuint wurzel) : IDisposable
{
    /// <summary>Hoechstzahl zwischengespeicherter Eigenzeiger; darueber wird der Vorrat geleert.</summary>
    public const int MaxBilder = 32;

    /// <summary>Schon einmal geholte Standardformen, je Zeigerart.</summary>
    private readonly nuint[] _standard = new nuint[14];
    /// <summary>Eigenzeiger je Cursor-Objekt.</summary>
    private readonly Dictionary<Cursor, nuint> _bilder = new();
    /// <summary>libXcursor fehlt; dann nur Cursorfont, keine Themen- oder Eigenzeiger.</summary>
    private bool _ohneXcursor;

    /// <summary>X11-Handle des Zeigers; gueltig bis zum Dispose.</summary>
    public nuint Handle(Cursor cursor)
    {
        var bild = cursor.Bild;
        if (bild is not null)
        {
            // Custom cursors are cached by Cursor object, so the same image in two Cursor
            // instances produces two server cursors.
            if (_bilder.TryGetValue(cursor, out nuint fertig)) return fertig;
            nuint erzeugt = Bild(bild, cursor.HotspotX, cursor.HotspotY);
            // When the custom image cannot be built, for example without libXcursor, the standard
            // shape of the same kind is used.
            if (erzeugt == 0) return Standard(cursor.Art);          // ohne Eigenbild die Standardform
            // When the cache reaches MaxBilder, all cached cursors are freed at once; any handle
            // returned earlier for them stops being valid.
            if (_bilder.Count >= MaxBilder)
            {
                foreach (nuint vorhanden in _bilder.Values) Xcursor.FreeCursor(display, vorhanden);
                _bilder.Clear();
            }
            _bilder[cursor] = erzeugt;
            return erzeugt;
        }
        return Standard(cursor.Art);
    }

    private nuint Standard(CursorArt art)
    {
        // A kind outside the 14 slots shares slot 0 with kind 0, so it gets whatever shape slot 0
        // already holds.
        int index = art >= 0 && (int)art < _standard.Length ? (int)art : 0;
        if (_standard[index] != 0) return _standard[index];
        nuint handle = 0;
        if (art == CursorArt.Verborgen) handle = Leer();
        else
        {
            foreach (string name in LinuxCursor.Namen(art))
                if ((handle = ThemenZeiger(name)) != 0) break;
            // If no theme name resolves, the core cursor font glyph for the kind is used instead.
            if (handle == 0) handle = Xcursor.CreateFontCursor(display, (uint)LinuxCursor.Glyphe(art));
        }
        // A zero handle is stored as well, but it counts as not cached, so the next call tries
        // again.
        return _standard[index] = handle;
    }

    private nuint ThemenZeiger(string name)
    {
        if (_ohneXcursor) return 0;
        // After the first failure to load the library, theme and custom cursors are not attempted
        // again for this instance.
        try { return Xcursor.LibraryLoadCursor(display, name); }
        catch (DllNotFoundException) { _ohneXcursor = true; }
        catch (EntryPointNotFoundException) { _ohneXcursor = true; }
        return 0;
    }

    /// <summary>Eigenzeiger: das Bild wird in einen Xcursor-Bildsatz kopiert.</summary>
    private nuint Bild(BitmapSource bild, int hx, int hy)
    {
        if (_ohneXcursor) return 0;
        try
        {
            XcursorBild* satz = Xcursor.ImageCreate(bild.PixelWidth, bild.PixelHeight);
            if (satz == null) return 0;
            try
            {
                // The hotspot is cast to unsigned, so a negative hotspot wraps around to a very
                // large value.
                satz->HotspotX = (uint)hx;
                satz->HotspotY = (uint)hy;
                LinuxCursor.Kopiere(bild, new Span<uint>((void*)satz->Pixel, bild.PixelWidth * bild.PixelHeight));
                return Xcursor.ImageLoadCursor(display, satz);
            }
            finally { Xcursor.ImageDestroy(satz); }
        }
        catch (DllNotFoundException) { _ohneXcursor = true; }
        catch (EntryPointNotFoundException) { _ohneXcursor = true; }
        return 0;
    }

    /// <summary>Der Cursorfont kennt keine unsichtbare Form; deshalb die leere 1-Bit-Maske.</summary>
    private nuint Leer()
    {
        byte maske = 0;
        nuint pixmap = Xcursor.CreateBitmapFromData(display, wurzel, &maske, 1, 1);
        if (pixmap == 0) return 0;
        XFarbe farbe = default;
        // The same all-zero bitmap serves as both source and mask, so every pixel is transparent;
        // the pixmap can be freed once the cursor exists.
        nuint handle = Xcursor.CreatePixmapCursor(display, pixmap, pixmap, &farbe, &farbe, 0, 0);
        Xcursor.FreePixmap(display, pixmap);
        return handle;
    }

    public void Dispose()
    {
        foreach (nuint handle in _standard)
            if (handle != 0) Xcursor.FreeCursor(display, handle);
        Array.Clear(_standard);
        foreach (nuint handle in _bilder.Values) Xcursor.FreeCursor(display, handle);
        _bilder.Clear();
    }
}
