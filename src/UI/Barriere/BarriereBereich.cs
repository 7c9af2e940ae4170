namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Ein Zahlenwert in seinem Bereich.</summary>
public readonly struct BarriereBereich
{
    /// <summary>Das Minimum.</summary>
    public double Minimum { get; init; }
    /// <summary>Das Maximum.</summary>
    public double Maximum { get; init; }
    /// <summary>Der kleine Schritt.</summary>
    public double KleinerSchritt { get; init; }
    /// <summary>Der Wert.</summary>
    public double Wert { get; init; }
}
