namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Die Art einer Änderung im Barrierebaum.</summary>
public enum BarriereEreignisArt
{
    /// <summary>Der Knoten ist neu.</summary>
    Erzeugt,
    /// <summary>Die Kinder des Knotens haben sich geändert.</summary>
    StrukturGeaendert,
    /// <summary>Der Knoten ist fort.</summary>
    Entfernt,
    /// <summary>Der Knoten hat den Fokus bekommen.</summary>
    FokusGeaendert,
    /// <summary>Eigenschaften des Knotens haben sich geändert.</summary>
    Eigenschaften,
    /// <summary>Eine Ansage.</summary>
    Ankuendigung,
    /// <summary>Eine Warnung.</summary>
    Warnung,
}
