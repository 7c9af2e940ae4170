namespace Wellavik.UI.Dienste;

/// <summary>Was die Ordnerwahl zeigt.</summary>
public class OrdnerOptionen
{
    /// <summary>Der Titel des Dialogs.</summary>
    public string Titel { get; set; } = "";

    /// <summary>Ob mehrere Ordner gewählt werden dürfen.</summary>
    public bool Mehrfach { get; set; }

    /// <summary>Der Ordner, in dem der Dialog beginnt; absolut oder <c>null</c>.</summary>
    public string? Startpfad { get; set; }

    /// <summary>Eine geprüfte Kopie.</summary>
    /// <exception cref="ArgumentException">Ein Wert ist ungültig.</exception>
    public OrdnerOptionen Geprueft() => new()
    {
        Titel = Titel ?? throw new ArgumentNullException(nameof(Titel)),
        Mehrfach = Mehrfach,
        Startpfad = Dateityp.PruefeStartpfad(Startpfad),
    };
}
