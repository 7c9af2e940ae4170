namespace Wellavik.UI.Dienste;

/// <summary>Eine gewählte Datei.</summary>
public abstract class Datei
{
    /// <summary>Der Name ohne Ordner.</summary>
    public abstract string Name { get; }

    /// <summary>Der volle Pfad.</summary>
    public abstract string Pfad { get; }

    /// <summary>Die Größe in Bytes; <c>null</c>, solange die Datei nicht besteht.</summary>
    public abstract long? Groesse { get; }

    /// <summary>Öffnet die Datei zum Lesen.</summary>
    public abstract Task<Stream> OeffneLesenAsync(CancellationToken abbruch = default);

    /// <summary>Öffnet die Datei zum Schreiben; ihr bisheriger Inhalt geht verloren.</summary>
    public abstract Task<Stream> OeffneSchreibenAsync(CancellationToken abbruch = default);
}
