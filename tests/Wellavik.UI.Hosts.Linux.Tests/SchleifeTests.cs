/*
 * Tests the shared Linux message loop: LinuxSchleife runs rounds over registered sources and
 * Dispatcher work. Posted work must wake a sleeping round, and throws from sources or event
 * subscribers must leave a round without it sleeping. LinuxHost must end its loop once its last
 * window closes. SchleifeQuelle lets a test script a source's two callbacks, and SchleifeFaden
 * runs a loop on its own thread, stopping it by clearing its flag and waking it. SchleifeUmgebung
 * sets environment variables for both .NET and libc, and the Taktplan cases fix how two wait times
 * combine and how long to wait for the next tick.
 */
using System.Runtime.InteropServices;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Die geteilte Nachrichtenschleife: Runden über die Quellen, Dispatcher, Weckdienst, Ausnahmefalle, Taktplan.</summary>
public class SchleifeTests
{
    [Fact]
    public void Schleife_RundenUeberQuellen_ArbeitAusFremdemThreadWecktSieAusPoll()
    {
        using var fremd = new LinuxWarten(); // sein eventfd dient als Deskriptor der Quelle
        var vorbereitet = new SemaphoreSlim(0);
        var lesbar = new ManualResetEventSlim();
        // Nach gets whether the descriptor became readable. Draining the eventfd first keeps it
        // from being reported readable in every later round.
        var quelle = new SchleifeQuelle
        {
            Fd = fremd.WeckFd,
            Vor = _ => { vorbereitet.Release(); return -1; },
            Nach = l => { if (l) { fremd.LeereWecker(); lesbar.Set(); } },
        };
        using var faden = new SchleifeFaden(quelle);
        // Die Quelle wartet ohne Frist: nach dem Vorbereiten schläft die Runde in poll(-1).
        Assert.True(vorbereitet.Wait(5000));
        int? thread = null;
        var erledigt = new ManualResetEventSlim();
        // Posted from the test thread while the loop sleeps, the work must run on the loop's own
        // thread.
        faden.Dispatcher.Post(DispatcherPrioritaet.Level1, () => { thread = Environment.CurrentManagedThreadId; erledigt.Set(); });
        Assert.True(erledigt.Wait(5000), "Post hat die Schleife nicht geweckt.");
        Assert.Equal(faden.Id, thread);
        // Waking the foreign eventfd makes the source's descriptor readable, which must reach Nach
        // as true.
        fremd.Wecke();
        Assert.True(lesbar.Wait(5000), "Die lesbare Quelle wurde nicht gemeldet.");
        Assert.Null(faden.Fehler);
    }

    [Fact]
    public void Schleife_WuerfeDerQuellen_KommenNachDerRundeHeraus_OhneDassSieSchlaeft()
    {
        var vorher = new InvalidOperationException("Vorbereiten");
        var nachher = new IOException("Bereit");
        bool dritteGemeldet = false, gehangen = false;
        using var warten = new LinuxWarten();
        using var schleife = new LinuxSchleife(warten);
        // The first source throws while preparing and the second while reported ready. The third
        // must still be reported.
        schleife.Melde(new SchleifeQuelle { Vor = _ => throw vorher });
        schleife.Melde(new SchleifeQuelle { Nach = _ => throw nachher });
        schleife.Melde(new SchleifeQuelle { Nach = _ => dritteGemeldet = true });
        using var dispatcher = Dispatcher.Erzeuge();
        // Alle Quellen warten ohne Frist; nur der ausstehende Wurf hält die Runde wach.
        using var wache = new Timer(_ => { gehangen = true; warten.Wecke(); }, null, 5000, Timeout.Infinite);
        // Both throws come out together, in source order, as one AggregateException after the
        // round.
        var fehler = Assert.Throws<AggregateException>(() => schleife.Runde(dispatcher));
        // The timer would have woken the wait after five seconds; gehangen still false shows the
        // round never slept.
        Assert.False(gehangen);
        Assert.Equal(new Exception[] { vorher, nachher }, fehler.InnerExceptions);
        Assert.True(dritteGemeldet);
        // Pending throws are cleared once raised.
        Assert.False(Ausnahmefalle.HatAusstehende);
    }

    [Fact]
    public void Schleife_WurfEinesAbonnenten_KommtVorDemWartenHeraus()
    {
        var fehler = new InvalidOperationException("Abonnent");
        bool zweiter = false, vorbereitet = false;
        // A multicast delegate: Ausnahmefalle.Rufe still calls the second subscriber after the
        // first throws.
        Action<int>? ereignis = _ => throw fehler;
        ereignis += _ => zweiter = true;
        using var warten = new LinuxWarten();
        using var schleife = new LinuxSchleife(warten);
        schleife.Melde(new SchleifeQuelle { Vor = _ => { vorbereitet = true; return -1; } });
        using var dispatcher = Dispatcher.Erzeuge();
        dispatcher.Post(DispatcherPrioritaet.Level1, () => Ausnahmefalle.Rufe(ereignis, 1));
        // The subscriber's exception leaves Runde unwrapped and before the source is prepared; the
        // posted item is off the queue.
        Assert.Same(fehler, Assert.Throws<InvalidOperationException>(() => schleife.Runde(dispatcher)));
        Assert.True(zweiter);
        Assert.False(vorbereitet);
        Assert.Equal(0, dispatcher.Anzahl);
    }

    [Fact]
    public void Laufe_schlaeft_nicht_mehr_in_poll_wenn_Arbeit_des_Dispatchers_die_Schleife_beendet()
    {
        // So schließt Arbeit das letzte Wayland-Fenster: sway schickt delete_id erst mit einem späteren Ereignis, nichts weckt poll.
        bool weiter = true;
        var faden = new Thread(() =>
        {
            using var dispatcher = Dispatcher.Erzeuge();
            using var warten = new LinuxWarten();
            using var schleife = new LinuxSchleife(warten);
            // The only work ends the loop, so Laufe must test the condition after running it
            // instead of entering a wait nothing will wake.
            dispatcher.Post(DispatcherPrioritaet.Level1, () => weiter = false);
            schleife.Laufe(dispatcher, () => weiter);
        }) { IsBackground = true };
        faden.Start();
        Assert.True(faden.Join(5000), "Die Schleife schläft nach ihrem Ende weiter in poll.");
    }

    [Fact]
    public void Host_ArbeitAusDemThreadPool_LaeuftAufDemHostfaden_SchleifeEndetMitDemFenster()
    {
        // Forces the X11 backend with no Wayland display or session bus; the old values return on
        // Dispose.
        using var _ = new SchleifeUmgebung(("WAYLAND_DISPLAY", null), ("WELLAVIK_UI_BACKEND", "x11"),
            ("NO_AT_BRIDGE", "1"), ("DBUS_SESSION_BUS_ADDRESS", null));
        int? thread = null;
        Exception? fehler = null;
        var host = new Thread(() =>
        {
            try
            {
                using var h = new LinuxHost();
                h.Starte(() =>
                {
                    var fenster = h.ErzeugeFenster(new FensterOptionen("Schleife", 120, 80));
                    fenster.Zeige();
                    var dispatcher = Dispatcher.Aktuell!;
                    // Posted from a pool thread, the work must still run on the host thread.
                    ThreadPool.QueueUserWorkItem(_ => dispatcher.Post(DispatcherPrioritaet.Level1, () =>
                    {
                        thread = Environment.CurrentManagedThreadId;
                        ((IDisposable)fenster).Dispose();
                    }));
                });
            }
            catch (Exception e) { fehler = e; }
        }) { IsBackground = true };
        host.Start();
        // Disposing the only window must let Starte return, or Join times out.
        Assert.True(host.Join(10000), "Starte ist nicht zurückgekehrt.");
        Assert.Null(fehler);
        Assert.Equal(host.ManagedThreadId, thread);
    }

    /// <summary>
    /// -1 means no limit, so the other value wins. Otherwise the smaller wins, and 0 beats -1.
    /// </summary>
    [Theory]
    [InlineData(-1, -1, -1)]
    [InlineData(-1, 5, 5)]
    [InlineData(7, -1, 7)]
    [InlineData(7, 3, 3)]
    [InlineData(0, 9, 0)]
    public void Taktplan_Kuerzeste(int a, int b, int erwartet) => Assert.Equal(erwartet, Taktplan.Kuerzeste(a, b));

    /// <summary>
    /// long.MinValue as last tick means none yet. With jetzt 0 and last tick long.MaxValue the gap
    /// would overflow, so the result is capped at int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData(1000, long.MinValue, 0)]          // noch kein Takt: sofort fällig
    [InlineData(long.MaxValue, long.MinValue, 0)]
    [InlineData(100_000, 0, 0)]                   // längst fällig
    [InlineData(0, long.MaxValue, int.MaxValue)]  // begrenzt, nicht übergelaufen
    public void Taktplan_Wartezeit(long jetzt, long letzterTakt, int erwartet)
    {
        Assert.Equal(erwartet, Taktplan.Wartezeit(jetzt, letzterTakt));
        // Right after a tick the wait lies between 1 and 100.
        Assert.InRange(Taktplan.Wartezeit(5000, 5000), 1, 100); // eben getaktet: warten
    }
}

/// <summary>Eine Quelle der Schleife, deren Verhalten der Test bestimmt.</summary>
internal sealed class SchleifeQuelle : ISchleifenQuelle
{
    /// <summary>
    /// Defaults: no descriptor, no deadline, and a readiness report that does nothing.
    /// </summary>
    public int Fd { get; init; } = -1;
    public Func<long, int> Vor { get; init; } = _ => -1;
    public Action<bool> Nach { get; init; } = _ => { };
    public int Vorbereiten(long jetzt) => Vor(jetzt);
    public void Bereit(bool lesbar, long jetzt) => Nach(lesbar);
}

/// <summary>Eine laufende Schleife auf eigenem Thread, gebaut wie in <see cref="LinuxHost.Starte"/>.</summary>
internal sealed class SchleifeFaden : IDisposable
{
    private readonly Thread _thread;
    /// <summary>
    /// Read by the loop thread through the condition given to Laufe; written by Dispose.
    /// </summary>
    private volatile bool _weiter = true;
    /// <summary>
    /// Dispatcher and _warten are set on the loop thread, and the constructor waits for gestartet,
    /// so both are set once it returns.
    /// </summary>
    public Dispatcher Dispatcher { get; private set; } = null!;
    private LinuxWarten _warten = null!;
    public Exception? Fehler { get; private set; }
    public int Id => _thread.ManagedThreadId;

    public SchleifeFaden(params ISchleifenQuelle[] quellen)
    {
        var gestartet = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            using var dispatcher = Dispatcher = Dispatcher.Erzeuge();
            using var warten = _warten = new LinuxWarten();
            using var schleife = new LinuxSchleife(warten);
            foreach (var q in quellen) schleife.Melde(q);
            gestartet.Set();
            // An exception from Laufe ends the thread and is kept in Fehler for the test.
            try { schleife.Laufe(dispatcher, () => _weiter); }
            catch (Exception e) { Fehler = e; }
        }) { IsBackground = true };
        _thread.Start();
        Assert.True(gestartet.Wait(5000));
    }

    public void Dispose()
    {
        // A sleeping loop would not see the flag; Wecke ends its wait so the condition is read
        // again.
        _weiter = false;
        _warten.Wecke();
        Assert.True(_thread.Join(5000));
    }
}

/// <summary>Setzt Umgebungsvariablen für .NET und libc (libwayland, Xlib lesen getenv) und stellt sie danach wieder her.</summary>
internal sealed partial class SchleifeUmgebung : IDisposable
{
    /// <summary>
    /// The values before the change, null for unset, restored in Dispose.
    /// </summary>
    private readonly (string Name, string? Wert)[] _alt;

    public SchleifeUmgebung(params (string Name, string? Wert)[] werte)
    {
        _alt = werte.Select(w => (w.Name, Environment.GetEnvironmentVariable(w.Name))).ToArray();
        foreach (var (name, wert) in werte) Setze(name, wert);
    }

    private static void Setze(string name, string? wert)
    {
        Environment.SetEnvironmentVariable(name, wert);
        // Environment.SetEnvironmentVariable does not reach the native environment, so libc's is
        // set as well for libraries calling getenv. null removes the variable.
        if (wert == null) unsetenv(name); else setenv(name, wert, 1);
    }

    public void Dispose()
    {
        foreach (var (name, wert) in _alt) Setze(name, wert);
    }

    /// <summary>
    /// A nonzero third argument replaces an existing value.
    /// </summary>
    [LibraryImport("libc.so.6", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int setenv(string name, string wert, int ueberschreiben);

    [LibraryImport("libc.so.6", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int unsetenv(string name);
}
