using System;
using System.Threading;

namespace Wellavik.UI.Threading;

/// <summary>
/// Weckt eine schlafende Nachrichtenschleife, sobald an ihrem <see cref="Dispatcher"/> Arbeit eingereiht wird,
/// von welchem Thread auch immer; bis zum <see cref="Dispose"/>.
/// </summary>
public sealed class Weckdienst : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Lock _sperre = new();
    private Action? _wecke;

    /// <param name="dispatcher">Der Dispatcher der Schleife.</param>
    /// <param name="wecke">Weckt die Schleife aus ihrem Warten (etwa ein Schreiben auf ihren eventfd).</param>
    public Weckdienst(Dispatcher dispatcher, Action wecke)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(wecke);
        _dispatcher = dispatcher;
        _wecke = wecke;
        dispatcher.Eingereiht += Wecke;
    }

    // Under the lock, so that no wake-up reaches the waiter after Dispose has returned (it is freed next).
    private void Wecke()
    {
        lock (_sperre) _wecke?.Invoke();
    }

    /// <summary>Löst den Dienst vom Dispatcher; danach weckt er nicht mehr.</summary>
    public void Dispose()
    {
        _dispatcher.Eingereiht -= Wecke;
        lock (_sperre) _wecke = null;
    }
}
