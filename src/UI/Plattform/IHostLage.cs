using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster, dessen Lage auf dem Bildschirm man lesen und setzen kann.</summary>
public interface IHostLage
{
    /// <summary>Die Lage der Inhaltsecke auf dem Bildschirm in Einheiten.</summary>
    Point Lage { get; }

    /// <summary>Verschiebt das Fenster, sodass die Inhaltsecke an <paramref name="lage"/> liegt.</summary>
    void SetzeLage(Point lage);

    /// <summary>Holt das Fenster nach vorn und gibt ihm den Fokus.</summary>
    void Aktiviere();
}
