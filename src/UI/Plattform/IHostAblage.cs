using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster, auf dem man Daten ablegen kann.</summary>
public interface IHostAblage
{
    /// <summary>Die Eingabeverwaltung, die sagt, was die Ablagen auf dem Fenster bewirken.</summary>
    void SetzeAblageziel(EingabeVerwaltung ziel);
}
