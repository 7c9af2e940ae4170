using System;
using System.Collections.Generic;
using System.Threading;
using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Threading;

/// <summary>
/// Die Arbeitswarteschlange eines Threads: eingereiht wird von jedem Thread aus, erledigt wird auf dem
/// Thread, an den der Dispatcher gebunden ist, wenn seine Schleife <see cref="Abarbeiten"/> ruft.
/// </summary>
public sealed class Dispatcher : IDisposable
{
    [ThreadStatic] private static Dispatcher? _aktuell;
    private readonly Lock _sperre = new();
    private readonly List<(DispatcherPrioritaet Rang, Action Arbeit)> _warteschlange = new();

    private Dispatcher() { }

    /// <summary>Der Dispatcher des aufrufenden Threads, oder <c>null</c>.</summary>
    public static Dispatcher? Aktuell => _aktuell;

    /// <summary>Legt einen Dispatcher an und bindet ihn an den aufrufenden Thread.</summary>
    public static Dispatcher Erzeuge() => _aktuell = new Dispatcher();

    /// <summary>Die Zahl der anstehenden Arbeiten.</summary>
    public int Anzahl { get { lock (_sperre) return _warteschlange.Count; } }

    /// <summary>Meldet jede eingereihte Arbeit, von welchem Thread auch immer (für den <see cref="Weckdienst"/>).</summary>
    internal event Action? Eingereiht;

    /// <summary>Reiht eine Arbeit ein; von jedem Thread aus.</summary>
    public void Post(DispatcherPrioritaet prioritaet, Action arbeit)
    {
        ArgumentNullException.ThrowIfNull(arbeit);
        lock (_sperre) _warteschlange.Add((prioritaet, arbeit));
        Eingereiht?.Invoke();
    }

    /// <summary>
    /// Erledigt, ohne zu warten, die anstehenden Arbeiten vom Rang <paramref name="prioritaet"/> an aufwärts, in
    /// der Reihenfolge des Einreihens. Was dabei neu eingereiht wird, bleibt für den nächsten Aufruf; Würfe gehen
    /// an <see cref="Ausnahmefalle"/>.
    /// </summary>
    public void Abarbeiten(DispatcherPrioritaet prioritaet)
    {
        List<(DispatcherPrioritaet Rang, Action Arbeit)> faellig;
        lock (_sperre)
        {
            if (_warteschlange.Count == 0) return;
            faellig = _warteschlange.FindAll(e => e.Rang >= prioritaet);
            _warteschlange.RemoveAll(e => e.Rang >= prioritaet);
        }
        foreach (var (_, arbeit) in faellig)
        {
            try { arbeit(); }
            catch (Exception e) { Ausnahmefalle.Merke(e); }
        }
    }

    /// <summary>Löst die Bindung an den Thread.</summary>
    public void Dispose()
    {
        if (_aktuell == this) _aktuell = null;
    }
}
