namespace Wellavik.UI.Threading;

/// <summary>Der Rang einer Arbeit am <see cref="Dispatcher"/>; <see cref="Dispatcher.Abarbeiten"/> erledigt den genannten und jeden höheren.</summary>
public enum DispatcherPrioritaet
{
    /// <summary>Der Rang der Nachrichtenschleife: ihre Pumpe erledigt alles, was ansteht.</summary>
    Pumpe,
    /// <summary>Gewöhnliche Arbeit.</summary>
    Level1,
}
