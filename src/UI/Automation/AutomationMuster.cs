namespace Wellavik.UI.Automation;

/// <summary>Die Bedienmuster, die ein Element anbietet.</summary>
[Flags]
public enum AutomationMuster
{
    /// <summary>Kann ausgewählt werden.</summary>
    Auswahleintrag = 1 << 0,
    /// <summary>Kann umgeschaltet werden.</summary>
    Umschaltung = 1 << 1,
    /// <summary>Kann auf- und zugeklappt werden.</summary>
    Aufklappung = 1 << 2,
    /// <summary>Hat einen Wert als Text.</summary>
    Wert = 1 << 3,
    /// <summary>Hat bearbeitbaren Text.</summary>
    Text = 1 << 4,
    /// <summary>Hat einen Zahlenwert in einem Bereich.</summary>
    Bereich = 1 << 5,
    /// <summary>Hat auswählbare Kinder.</summary>
    Auswahl = 1 << 6,
    /// <summary>Ist eine Tabelle.</summary>
    Tabelle = 1 << 7,
    /// <summary>Ist eine Zelle einer Tabelle.</summary>
    Tabellenzelle = 1 << 8,
    /// <summary>Kann ausgelöst werden.</summary>
    Aufruf = 1 << 9,
    /// <summary>Kann in die Sicht gerollt werden.</summary>
    Rollansicht = 1 << 10,
}
