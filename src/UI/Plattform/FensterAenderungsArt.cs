namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Was sich an einem Fenster geändert hat.</summary>
public enum FensterAenderungsArt
{
    Groesse,
    Skalierung,
    /// <summary>Zurück in die gewöhnliche Größe.</summary>
    Normal,
    Minimiert,
    Maximiert,
    Vollbild,
    Fokus,
    KeinFokus,
    Geschlossen,
    Verschoben,
}
