using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>Das Aussehen, das das System vorgibt; zwei sind gleich, wenn alle Werte gleichen.</summary>
/// <param name="Akzentfarbe">Die Akzentfarbe.</param>
/// <param name="Dunkelmodus">Ob ein dunkles Aussehen gewünscht ist.</param>
/// <param name="HoherKontrast">Ob hoher Kontrast gewünscht ist.</param>
/// <param name="Schriftfamilie">Die Schriftfamilie der Oberfläche.</param>
/// <param name="Schriftgroesse">Die Schriftgröße, oder <c>null</c> für die übliche.</param>
/// <param name="BewegungVerringert">Ob Bewegungen (Animationen) verringert sein sollen.</param>
public sealed record SystemDarstellung(Color Akzentfarbe, bool Dunkelmodus, bool HoherKontrast, string Schriftfamilie,
    double? Schriftgroesse, bool BewegungVerringert);
