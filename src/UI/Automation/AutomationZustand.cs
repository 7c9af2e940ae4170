namespace Wellavik.UI.Automation;

/// <summary>Die Zustände eines Elements für Hilfsmittel.</summary>
[Flags]
public enum AutomationZustand
{
    /// <summary>Bedienbar.</summary>
    Aktiviert = 1 << 0,
    /// <summary>Kann den Fokus nehmen.</summary>
    Fokussierbar = 1 << 1,
    /// <summary>Hat den Fokus.</summary>
    Fokussiert = 1 << 2,
    /// <summary>Ausgewählt.</summary>
    Gewaehlt = 1 << 3,
    /// <summary>Angekreuzt.</summary>
    Gekennzeichnet = 1 << 4,
    /// <summary>Weder an noch aus.</summary>
    Unbestimmt = 1 << 5,
    /// <summary>Nur zu lesen.</summary>
    SchreibGeschützt = 1 << 6,
    /// <summary>Bearbeitbar.</summary>
    Bearbeitbar = 1 << 7,
    /// <summary>Mehrzeilig.</summary>
    Mehrzeilig = 1 << 8,
    /// <summary>Erlaubt mehrere gewählte Einträge.</summary>
    Mehrfachauswahl = 1 << 9,
    /// <summary>Öffnet ein Aufklappfenster.</summary>
    HatPopup = 1 << 10,
}
