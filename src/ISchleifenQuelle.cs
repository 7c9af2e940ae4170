namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Eine Ereignisquelle der Schleife: ein Dateideskriptor, den der gemeinsame
/// Kern mit poll() abwartet.
/// </summary>
internal interface ISchleifenQuelle
{
    /// <summary>Der Dateideskriptor, oder -1, wenn die Quelle keinen einbringt.</summary>
    int Fd { get; }

    /// <summary>
    /// Vor dem Warten: holt aus, was ohne Warten da ist, und meldet die
    /// Wartefrist dieser Quelle in Millisekunden, oder -1 für ohne Zeitlimit.
    /// </summary>
    int Vorbereiten(long jetzt);

    /// <summary>Meldet, ob der Deskriptor lesbar wurde.</summary>
    void Bereit(bool lesbar, long jetzt);
}
