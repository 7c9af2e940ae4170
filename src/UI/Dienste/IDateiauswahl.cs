namespace Wellavik.UI.Dienste;

/// <summary>Die Dateiauswahl des Systems: Dateien öffnen und speichern, Ordner wählen.</summary>
public interface IDateiauswahl
{
    /// <summary>Ob Dateien zum Öffnen gewählt werden können.</summary>
    bool KannOeffnen { get; }

    /// <summary>Ob ein Speicherziel gewählt werden kann.</summary>
    bool KannSpeichern { get; }

    /// <summary>Ob Ordner gewählt werden können.</summary>
    bool KannOrdnerWaehlen { get; }

    /// <summary>Lässt eine oder mehrere Dateien wählen; abgebrochen ist die Liste leer.</summary>
    Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Lässt ein Speicherziel wählen; abgebrochen ist es <c>null</c>.</summary>
    Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Lässt einen oder mehrere Ordner wählen; abgebrochen ist die Liste leer.</summary>
    Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default);
}
