namespace Wellavik.UI.Eingabe;

/// <summary>Daten zum Ziehen und Ablegen: je Format (MIME-Typ) ein Inhalt.</summary>
public class DataObject
{
    private readonly Dictionary<string, byte[]> _inhalt = new(StringComparer.Ordinal);

    /// <summary>Die Formate, in der Reihenfolge des Setzens.</summary>
    public IEnumerable<string> Formate => _inhalt.Keys;

    /// <summary>Setzt den Inhalt eines Formats.</summary>
    public void Setze(string format, byte[] inhalt) => _inhalt[format] = inhalt;

    /// <summary>Der Inhalt eines Formats, oder <c>null</c>.</summary>
    public byte[]? Hole(string format) => _inhalt.GetValueOrDefault(format);
}
