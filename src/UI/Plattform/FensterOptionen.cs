using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Wie ein neues Fenster aussehen soll.</summary>
public sealed class FensterOptionen(string titel, double breite, double hoehe)
{
    /// <summary>Die größte Kante in Einheiten (so groß wie die größte Pixelkante).</summary>
    private const double MaxKante = 16384;

    /// <summary>Der Titel.</summary>
    public string? Titel { get; } = titel;

    /// <summary>Ob das Fenster in Taskleiste und Pager steht; sonst ist es ein Werkzeugfenster.</summary>
    public bool ImTaskleiste { get; init; } = true;

    /// <summary>Die Größe in Einheiten, auf 1 bis 16384 je Kante begrenzt (ungültige Werte werden 1).</summary>
    public Size BegrenzteGroesse => new(Begrenze(breite), Begrenze(hoehe));

    private static double Begrenze(double kante) => double.IsNaN(kante) ? 1 : Math.Clamp(kante, 1, MaxKante);
}
