namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Einfügemarke und Auswahl eines Texts, in UTF-16-Einheiten.</summary>
public readonly struct BarriereText
{
    /// <summary>Die Einfügemarke.</summary>
    public int Caret { get; init; }
    /// <summary>Der Anfang der Auswahl.</summary>
    public int AuswahlAnfang { get; init; }
    /// <summary>Die Länge der Auswahl.</summary>
    public int AuswahlLaenge { get; init; }
}
