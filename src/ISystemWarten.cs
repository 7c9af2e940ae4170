using System;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Stelle, an der die Schleife schläft, und die einzige, die den
/// Aufwecker kennt.
/// </summary>
internal interface ISystemWarten : IDisposable
{
    /// <summary>
    /// Der Dateideskriptor des Aufweckers, oder -1, wenn das System keinen hat.
    /// </summary>
    int WeckFd { get; }

    /// <summary>
    /// Wartet, bis einer der Dateideskriptoren bereit ist oder die Wartefrist
    /// abläuft; -1 für ohne Zeitlimit. Die Zahl der bereiten ist der
    /// Rückgabewert.
    /// </summary>
    int Warte(Span<PollFd> fds, int zeitlimit);

    /// <summary>Weckt die Schleife aus einer Wartefrist ohne Zeitlimit.</summary>
    void Wecke();

    /// <summary>Leert den Aufwecker, wenn er gelesen worden ist.</summary>
    void LeereWecker();
}
