using Wellavik.UI.Automation;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Ein Element im Barrierebaum. Kennungen sind größer als 0 und über alle Fenster eindeutig.</summary>
public sealed class BarriereKnoten
{
    /// <summary>Die Kennung.</summary>
    public int Id { get; init; }
    /// <summary>Die Kennung des Elternknotens.</summary>
    public int ElternId { get; init; }
    /// <summary>Die Kinder in Zeichenfolge.</summary>
    public int[] Kinder { get; init; } = [];
    /// <summary>Die ausgewählten Kinder.</summary>
    public int[] Gewaehlt { get; init; } = [];

    /// <summary>Die Rolle.</summary>
    public AutomationRolle Rolle { get; init; }
    /// <summary>Ob der Dialog eine Meldung ist.</summary>
    public bool Meldung { get; init; }
    /// <summary>Der Name.</summary>
    public string Name { get; init; } = "";
    /// <summary>Der Hilfetext.</summary>
    public string Hilfetext { get; init; } = "";
    /// <summary>Der Wert als Text.</summary>
    public string Wert { get; init; } = "";
    /// <summary>Die Zustände.</summary>
    public AutomationZustand Zustand { get; init; }
    /// <summary>Die angebotenen Muster.</summary>
    public AutomationMuster Muster { get; init; }
    /// <summary>Der Zustand eines Umschalters.</summary>
    public ToggleState Umschaltzustand { get; init; }
    /// <summary>Der Klappzustand.</summary>
    public ExpandCollapseState Klappzustand { get; init; }
    /// <summary>Die Ausrichtung eines Teilers.</summary>
    public AutomationOrientation TeilerAusrichtung { get; init; }
    /// <summary>Wie Änderungen angesagt werden.</summary>
    public AutomationLiveSetting Live { get; init; }
    /// <summary>Ob der Wert nur zu lesen ist.</summary>
    public bool WertNurLesen { get; init; }
    /// <summary>Ob mehrere Kinder gewählt sein können.</summary>
    public bool Mehrfachauswahl { get; init; }
    /// <summary>Ob der Wert ein Kennwort ist.</summary>
    public bool Kennwort { get; init; }

    /// <summary>Die Ebene, ab 1; 0 = keine.</summary>
    public int Ebene { get; init; }
    /// <summary>Die Stelle im Satz, ab 1; 0 = keine.</summary>
    public int PositionImSatz { get; init; }
    /// <summary>Die Größe des Satzes; 0 = keine.</summary>
    public int SatzGroesse { get; init; }
    /// <summary>Die Zeile einer Zelle, ab 0; −1 = keine.</summary>
    public int Zeile { get; init; } = -1;
    /// <summary>Die Spalte einer Zelle, ab 0; −1 = keine.</summary>
    public int Spalte { get; init; } = -1;
    /// <summary>Die Zahl der Zeilen.</summary>
    public int ZeilenAnzahl { get; init; }
    /// <summary>Die Zahl der Spalten.</summary>
    public int SpaltenAnzahl { get; init; }
    /// <summary>Die Tabelle einer Zelle.</summary>
    public int GitterId { get; init; }

    /// <summary>Die Lage in Einheiten, relativ zum Fenster; <c>default</c> = nicht angeordnet.</summary>
    public Rect Rechteck { get; init; }
    /// <summary>Einfügemarke und Auswahl im Text.</summary>
    public BarriereText Text { get; init; }
    /// <summary>Der Zahlenbereich.</summary>
    public BarriereBereich Bereich { get; init; }
}
