using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster, das eine Eingabemethode bedient.</summary>
public interface IHostTexteingabe
{
    /// <summary>Meldet, ob und wo Text eingegeben wird.</summary>
    void SetzeTexteingabe(TexteingabeZustand zustand);
}
