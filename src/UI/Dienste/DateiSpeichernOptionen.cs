namespace Wellavik.UI.Dienste;

/// <summary>Was die Dateiauswahl zum Speichern zeigt.</summary>
public class DateiSpeichernOptionen
{
    /// <summary>Der Titel des Dialogs.</summary>
    public string Titel { get; set; } = "";

    /// <summary>Die Filter; der erste ist vorgewählt.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; set; } = [];

    /// <summary>Der vorgeschlagene Dateiname.</summary>
    public string Vorschlag { get; set; } = "";

    /// <summary>Die Endung ohne Punkt, die ein Vorschlag ohne Endung bekommt.</summary>
    public string Standardendung { get; set; } = "";

    /// <summary>Der Ordner, in dem der Dialog beginnt; absolut oder <c>null</c>.</summary>
    public string? Startpfad { get; set; }

    /// <summary>Eine geprüfte Kopie.</summary>
    /// <exception cref="ArgumentException">Ein Wert ist ungültig.</exception>
    public DateiSpeichernOptionen Geprueft() => new()
    {
        Titel = Titel ?? throw new ArgumentNullException(nameof(Titel)),
        Dateitypen = Dateityp.Pruefe(Dateitypen),
        Vorschlag = Vorschlag ?? throw new ArgumentNullException(nameof(Vorschlag)),
        Standardendung = Standardendung ?? throw new ArgumentNullException(nameof(Standardendung)),
        Startpfad = Dateityp.PruefeStartpfad(Startpfad),
    };
}
