namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Die Eigenschaften eines Knotens, die sich ändern können.</summary>
[Flags]
public enum BarriereEigenschaft
{
    /// <summary>Der Name.</summary>
    Name = 1 << 0,
    /// <summary>Der Hilfetext.</summary>
    Hilfetext = 1 << 1,
    /// <summary>Der Zustand des Umschalters.</summary>
    Umschaltzustand = 1 << 2,
    /// <summary>Der Klappzustand.</summary>
    Offen = 1 << 3,
    /// <summary>Die Zustände (gewählt, bedienbar).</summary>
    Zustand = 1 << 4,
    /// <summary>Der Wert.</summary>
    Wert = 1 << 5,
    /// <summary>Der Textinhalt.</summary>
    Inhalt = 1 << 6,
    /// <summary>Die Einfügemarke.</summary>
    Einfuegemarke = 1 << 7,
    /// <summary>Die Auswahl.</summary>
    Auswahl = 1 << 8,
}
