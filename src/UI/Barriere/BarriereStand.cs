namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Eine Momentaufnahme des Baums eines Fensters.</summary>
public sealed class BarriereStand
{
    private readonly Dictionary<int, BarriereKnoten> _knoten = new();

    /// <param name="knoten">Alle Knoten, die Wurzel des Fensters zuerst.</param>
    /// <param name="fokusId">Der Knoten mit dem Fokus, 0 = keiner.</param>
    public BarriereStand(IReadOnlyList<BarriereKnoten> knoten, int fokusId = 0)
    {
        Wurzel = knoten[0];
        foreach (var k in knoten) _knoten[k.Id] = k;
        FokusId = fokusId;
    }

    /// <summary>Die Wurzel des Fensters.</summary>
    public BarriereKnoten Wurzel { get; }

    /// <summary>Der Knoten mit dem Fokus, 0 = keiner.</summary>
    public int FokusId { get; }

    /// <summary>Der Knoten zur Kennung, oder <c>null</c>.</summary>
    public BarriereKnoten? Knoten(int id) => _knoten.GetValueOrDefault(id);
}
