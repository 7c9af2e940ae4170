namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Eine Aktion, die ein Hilfsmittel auf einem Knoten auslöst.</summary>
public enum BarriereAktion
{
    /// <summary>Auslösen.</summary>
    Aufrufen,
    /// <summary>Umschalten.</summary>
    Umschalten,
    /// <summary>Zuklappen.</summary>
    Zuklappen,
    /// <summary>Aufklappen.</summary>
    Aufklappen,
    /// <summary>Als einzigen auswählen.</summary>
    Auswaehlen,
    /// <summary>In die Sicht rollen.</summary>
    SichtbarMachen,
    /// <summary>Den Fokus geben.</summary>
    Fokussieren,
    /// <summary>In die Sicht rollen (Component.ScrollTo).</summary>
    Einblenden,
    /// <summary>Einfügemarke (a1) oder Auswahl (Anfang a1, Länge a2) setzen.</summary>
    SetzeTextAuswahl,
    /// <summary>Den Text als Wert setzen.</summary>
    SetzeWert,
    /// <summary>Den Zahlenwert setzen.</summary>
    SetzeZahlenwert,
    /// <summary>Zur Auswahl hinzunehmen.</summary>
    ErgaenzeAuswahl,
    /// <summary>Aus der Auswahl nehmen.</summary>
    ReduziereAuswahl,
}
