using Wellavik.UI.Automation;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Eine Änderung im Barrierebaum.</summary>
public readonly struct BarriereEreignis
{
    /// <summary>Der betroffene Knoten.</summary>
    public int Id { get; init; }
    /// <summary>Die Art.</summary>
    public BarriereEreignisArt Art { get; init; }
    /// <summary>Die geänderten Eigenschaften, bei <see cref="BarriereEreignisArt.Eigenschaften"/>.</summary>
    public BarriereEigenschaft Eigenschaften { get; init; }
    /// <summary>Die Dringlichkeit einer Ansage.</summary>
    public AutomationLiveSetting Dringlichkeit { get; init; }
    /// <summary>Der Text einer Ansage.</summary>
    public string? Text { get; init; }
}
