using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Ein Mauszeiger: eine Standardform oder ein eigenes Bild mit Brennpunkt.</summary>
public class Cursor
{
    /// <summary>Eine Standardform.</summary>
    public Cursor(CursorArt art) => Art = art;

    /// <summary>Ein eigenes Bild; die Standardform <see cref="CursorArt.Pfeil"/> gilt, wo das Bild nicht geht.</summary>
    public Cursor(BitmapSource bild, int hotspotX, int hotspotY) => (Bild, HotspotX, HotspotY) = (bild, hotspotX, hotspotY);

    /// <summary>Die Standardform.</summary>
    public CursorArt Art { get; }

    /// <summary>Das eigene Bild, oder <c>null</c>.</summary>
    public BitmapSource? Bild { get; }

    /// <summary>Der Brennpunkt im Bild, in Pixeln.</summary>
    public int HotspotX { get; }

    /// <summary>Der Brennpunkt im Bild, in Pixeln.</summary>
    public int HotspotY { get; }
}
