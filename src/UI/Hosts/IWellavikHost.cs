using System;

namespace Wellavik.UI.Hosts;

/// <summary>Der Vertrag eines Plattformhosts: er startet die Anwendung samt Nachrichtenschleife und kennt das Aussehen des Systems.</summary>
public interface IWellavikHost
{
    /// <summary>Meldet ein geändertes Aussehen des Systems, auf dem Thread der Oberfläche.</summary>
    event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    /// <summary>Das aktuelle Aussehen des Systems.</summary>
    SystemDarstellung LeseSystemDarstellung();

    /// <summary>Ruft <paramref name="anwendungsStart"/> und betreibt danach die Nachrichtenschleife, bis sie endet.</summary>
    void Starte(Action anwendungsStart);
}
