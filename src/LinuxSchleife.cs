using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die <b>geteilte</b> Nachrichtenschleife des Linux-Hosts — eine Schleife für alle Fenster. Sie kennt die
/// Quellen (je eine <see cref="ISchleifenQuelle"/> mit lesbarem Handgriff: Wayland- und X11-Verbindung,
/// D-Bus), den Weckdienst und den plattformeigenen Warteschritt (<see cref="ISystemWarten"/>).
/// </summary>
/// <remarks>
/// Je Runde: die Dispatcherpumpe, dann das Vorbereiten der Quellen, das Warten per poll und die
/// Auswertung der bereiten Quellen. Scheitert das Warten <see cref="MaxWarteFehler"/>-mal in Folge,
/// bricht die Schleife ab.
/// </remarks>
internal sealed class LinuxSchleife : IDisposable
{
    private readonly List<ISchleifenQuelle> _quellen = new();
    /// <summary>
    /// Index 0 holds the wake handle; source i sits at index i + 1.
    /// </summary>
    private PollFd[] _fds = new PollFd[4];
    private readonly System.Func<long> _uhr;
    private readonly ISystemWarten _warten;
    private Weckdienst? _weckdienst;

    /// <summary>Fehlschläge des Warteschritts in Folge, nach denen die Schleife abbricht.</summary>
    public const int MaxWarteFehler = 1000;

    /// <summary>
    /// Quellen, die während einer Runde abtreten: die Schleife entfernt sie nach der Auswertung, nie mitten
    /// in der Auflistung.
    /// </summary>
    private List<ISchleifenQuelle>? _zuEntfernen;
    private bool _inRunde;
    private int _warteFehler;
    /// <summary>Die Bedingung aus <see cref="Laufe"/>: sagt sie schon Schluss, schläft die Runde nicht.</summary>
    private System.Func<bool>? _weiter;

    public LinuxSchleife(ISystemWarten warten, System.Func<long>? uhr = null)
    {
        System.ArgumentNullException.ThrowIfNull(warten);
        _warten = warten;
        _uhr = uhr ?? (static () => System.Environment.TickCount64);
    }

    /// <summary>Die Anzahl der gemeldeten Quellen.</summary>
    public int Anzahl => _quellen.Count;
    /// <inheritdoc cref="ISystemWarten.Wecke"/>
    public void Wecke() => _warten.Wecke();

    /// <summary>Eine Quelle an der Schleife melden (höchstens 64).</summary>
    public void Melde(ISchleifenQuelle quelle)
    {
        System.ArgumentNullException.ThrowIfNull(quelle);
        if (_quellen.Contains(quelle)) return;
        // The limit of 64 sources keeps the poll array small.
        if (_quellen.Count >= 64) throw new System.InvalidOperationException("Mehr als 64 Quellen in einer Schleife.");
        _quellen.Add(quelle);
        // The array grows to twice the count plus one, e.g. 5 sources give 11 entries.
        if (_fds.Length < _quellen.Count + 1) System.Array.Resize(ref _fds, _quellen.Count * 2 + 1);
    }

    /// <summary>Eine Quelle abmelden; während einer Runde erst nach deren Ende.</summary>
    public void Entferne(ISchleifenQuelle quelle)
    {
        // Outside a round a source is removed at once; inside one, removal would shift the indices
        // of the poll array.
        if (!_inRunde) { _quellen.Remove(quelle); return; }
        (_zuEntfernen ??= new()).Add(quelle);
    }

    /// <summary>
    /// Die Schleife des Hosts: Runde um Runde, solange <paramref name="weiter"/> es verlangt. Vor der ersten
    /// Runde wird der Weckdienst angelegt, der den Warteschritt weckt.
    /// </summary>
    /// <param name="dispatcher">Der Dispatcher des Hosts.</param>
    /// <param name="weiter">True, solange die Schleife weiterlaufen soll.</param>
    public void Laufe(Wellavik.UI.Threading.Dispatcher dispatcher, System.Func<bool> weiter)
    {
        System.ArgumentNullException.ThrowIfNull(dispatcher);
        System.ArgumentNullException.ThrowIfNull(weiter);
        _weckdienst ??= new Weckdienst(dispatcher, _warten.Wecke);
        _weiter = weiter;
        while (weiter()) Runde(dispatcher);
    }

    /// <summary>
    /// Eine Runde: die Dispatcherpumpe, dann Vorbereiten, Warten und Auswerten der Quellen. Abgetretene
    /// Quellen werden danach entfernt.
    /// </summary>
    /// <param name="dispatcher">Der Dispatcher des Hosts.</param>
    public void Runde(Wellavik.UI.Threading.Dispatcher dispatcher)
    {
        dispatcher.Abarbeiten(DispatcherPrioritaet.Pumpe);
        // Exceptions from dispatcher work are thrown before the wait so they do not hang until the
        // next event.
        Ausnahmefalle.WirfAusstehende();
        _inRunde = true;
        try { RundeInnen(dispatcher); }
        finally
        {
            _inRunde = false;
            if (_zuEntfernen is { Count: > 0 } alt) { foreach (var q in alt) _quellen.Remove(q); alt.Clear(); }
        }
    }

    private void RundeInnen(Wellavik.UI.Threading.Dispatcher dispatcher)
    {
        var jetzt = _uhr();
        // A timeout of -1 blocks until an event; 0 only polls. Dispatcher work may have ended the loop
        // (closed the last window); then nothing need come to wake it.
        int frist = dispatcher.Anzahl > 0 || _weiter?.Invoke() == false ? 0 : -1; // liegt Arbeit an oder ist Schluss: kein Schlaf in dieser Runde
        int n = _quellen.Count;
        _fds[0] = new PollFd { Fd = _warten.WeckFd, Events = PollFd.Lesbar }; // der Wecker unter den Quellen
        for (int i = 0; i < n; i++)
        {
            var q = _quellen[i];
            // A failing source is recorded and the round continues so the other sources still
            // prepare.
            try { frist = Taktplan.Kuerzeste(frist, q.Vorbereiten(jetzt)); }
            catch (System.Exception e) { Ausnahmefalle.Merke(e); }
            _fds[i + 1] = new PollFd { Fd = q.Fd, Events = PollFd.Lesbar };
        }
        // With pending exceptions the round must not sleep; they are thrown after evaluation.
        if (Ausnahmefalle.HatAusstehende) frist = 0;
        bool fehlgeschlagen = _warten.Warte(_fds.AsSpan(0, n + 1), frist) < 0;
        if (fehlgeschlagen)
            for (int i = 0; i <= n; i++) _fds[i].Revents = 0;
        _warteFehler = fehlgeschlagen ? _warteFehler + 1 : 0;
        if (_fds[0].Bereit) _warten.LeereWecker();
        jetzt = _uhr();
        // The bound also checks the current count because a source may leave the list during the
        // round.
        for (int i = 0; i < n && i < _quellen.Count; i++)
        {
            // A negative handle is never reported as ready.
            try { _quellen[i].Bereit(_fds[i + 1].Fd >= 0 && _fds[i + 1].Bereit, jetzt); }
            catch (System.Exception e) { Ausnahmefalle.Merke(e); }
        }
        Ausnahmefalle.WirfAusstehende();
        // The counter is reset before throwing so a later restart of the loop begins fresh.
        if (_warteFehler >= MaxWarteFehler) { _warteFehler = 0; throw new System.InvalidOperationException($"poll scheitert dauerhaft (errno {Marshal.GetLastPInvokeError()}); die Nachrichtenschleife bricht ab."); }
    }

    public void Dispose()
    {
        _weckdienst?.Dispose();
        _weckdienst = null;
    }
}
