namespace Wellavik.UI.Dienste;

/// <summary>Was die Dateiauswahl zum Öffnen zeigt.</summary>
public class DateiOeffnenOptionen
{
    /// <summary>Der Titel des Dialogs.</summary>
    public string Titel { get; set; } = "";

    /// <summary>Ob mehrere Dateien gewählt werden dürfen.</summary>
    public bool Mehrfach { get; set; }

    /// <summary>Der Ordner, in dem der Dialog beginnt; absolut oder <c>null</c>.</summary>
    public string? Startpfad { get; set; }

    /// <summary>Die Filter; der erste ist vorgewählt.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; set; } = [];

    /// <summary>Eine geprüfte Kopie.</summary>
    /// <exception cref="ArgumentException">Ein Wert ist ungültig.</exception>
    public DateiOeffnenOptionen Geprueft() => new()
    {
        Titel = Titel ?? throw new ArgumentNullException(nameof(Titel)),
        Mehrfach = Mehrfach,
        Startpfad = Dateityp.PruefeStartpfad(Startpfad),
        Dateitypen = Dateityp.Pruefe(Dateitypen),
    };
}
