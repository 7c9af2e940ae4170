namespace Wellavik.UI.Dienste;

/// <summary>Ein Filter der Dateiauswahl: ein Name, Muster wie <c>*.png</c> (<c>*.*</c> = alle) und auf Wunsch MIME-Typen.</summary>
public class Dateityp(string name, IReadOnlyList<string> muster, IReadOnlyList<string>? mimeTypen = null)
{
    /// <summary>Der angezeigte Name.</summary>
    public string Name { get; } = name;

    /// <summary>Die Muster, jedes der Form <c>*.endung</c>.</summary>
    public IReadOnlyList<string> Muster { get; } = muster;

    /// <summary>Die MIME-Typen; <c>*/*</c> steht für alle.</summary>
    public IReadOnlyList<string>? MimeTypen { get; } = mimeTypen;

    /// <summary>Prüft die Typen einer Auswahl und gibt sie als eigene Liste zurück.</summary>
    internal static Dateityp[] Pruefe(IReadOnlyList<Dateityp>? typen)
    {
        ArgumentNullException.ThrowIfNull(typen, "Dateitypen");
        foreach (var typ in typen)
        {
            if (typ?.Name is null || typ.Muster is null || typ.Muster.Any(m => m is null || !m.StartsWith("*.", StringComparison.Ordinal)))
            {
                throw new ArgumentException("Ein Dateityp braucht einen Namen und Muster der Form „*.endung“.", "Dateitypen");
            }
        }

        return [.. typen];
    }

    /// <summary>Prüft einen Startpfad: keiner oder ein absoluter.</summary>
    internal static string? PruefeStartpfad(string? pfad) => pfad is null || Path.IsPathFullyQualified(pfad)
        ? pfad
        : throw new ArgumentException("Der Startpfad muss absolut sein.", "Startpfad");
}
