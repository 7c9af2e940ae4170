using Wellavik.UI.Raster;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Druckauftrag: Titel, Seiteneinrichtung und die Seiten als Bilder zu 96 Pixeln je Zoll.</summary>
public class Druckauftrag(string titel, Seiteneinrichtung einrichtung, IReadOnlyList<PixelFlaeche> seiten)
{
    /// <summary>Der Titel, unter dem der Auftrag läuft.</summary>
    public string Titel { get; } = titel;

    /// <summary>Das Papier und seine Lage.</summary>
    public Seiteneinrichtung Einrichtung { get; } = einrichtung;

    /// <summary>Die Seiten, je ein Bild von der oberen linken Ecke an.</summary>
    public IReadOnlyList<PixelFlaeche> Seiten { get; } = seiten;
}
