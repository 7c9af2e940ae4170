/*
 * Drives LinuxHost's X11 windows on a real display and checks them from outside with X tools.
 * HostLauf runs Starte on a background thread and captures that loop's dispatcher; its constructor
 * blocks until the loop is running. All work on windows then goes through Auf, which posts to that
 * dispatcher and waits for the result. Window changes and input go into a concurrent queue that
 * tests poll with Hat, Eingaben and Warte while xprop, xwininfo, wmctrl, xdotool and import act on
 * the windows. Dispose closes every window and requires Starte to return without error. The last
 * two theories test the state and scale rules directly.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Die X11-Fenster durch <see cref="LinuxHost"/> selbst: Starte läuft auf einem eigenen Thread unter dem DISPLAY
/// aus tests/run.sh (Xvfb mit openbox); geprüft wird mit xprop, xwininfo, import, wmctrl und xdotool.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class X11FensterTests
{
    /// <summary>
    /// Starte must keep running while any window is open: closing A only reports Geschlossen, and
    /// the loop ends after B is destroyed by another client.
    /// </summary>
    [Fact]
    public void Starte_kehrt_zurueck_wenn_das_letzte_Fenster_zu_ist()
    {
        bool gestartet = false;
        // The start callback runs inside Starte before the constructor's wait completes, so the
        // flag is already set when Oeffne is called.
        using var lauf = new X11Lauf(h => { gestartet = true; });
        var a = lauf.Oeffne("X11Ende A");
        var b = lauf.Oeffne("X11Ende B");
        Assert.True(gestartet);
        // Zuerst die Bitte um Schließen (WM_DELETE_WINDOW), dann ein fremd zerstörtes Fenster.
        X11Lauf.Rufe("wmctrl", "-c", "X11Ende A");
        X11Lauf.Warte(() => lauf.Hat(a, FensterAenderungsArt.Geschlossen));
        // Returns false after 200 ms because B is still open and the hidden placeholder window was
        // disposed when the first real window was shown.
        Assert.False(lauf.Ende(200));
        X11Lauf.Rufe("xdotool", "windowclose", X11Lauf.Id(b));
        Assert.True(lauf.Ende(5000));
        Assert.True(lauf.Hat(b, FensterAenderungsArt.Geschlossen));
        Assert.Null(lauf.Fehler);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Fenster_zeigt_Titel_Groesse_und_die_Pixel_der_Flaeche(bool ohneShm)
    {
        // A null value removes the variable, so the false row runs with whatever shared-memory
        // path the host chooses by default.
        using var lauf = new X11Lauf(null, ("WELLAVIK_UI_X11_OHNE_SHM", ohneShm ? "1" : null));
        int takte = 0;
        // The frame handler captures this colour, so changing it further down changes what the
        // next frame draws.
        uint farbe = 0xFF2060A0u;
        var f = lauf.Oeffne("Bild äö", 120, 80, fenster => fenster.BildTakt += _ =>
        {
            takte++;
            var flaeche = new PixelFlaeche(120, 80);
            Array.Fill(flaeche.Pixel, farbe);
            // The index 5 * 120 + 7 means row 5, column 7 of a row-major surface 120 pixels wide,
            // which matches Pixel(id, 7, 5) below. Pixel returns 0xRRGGBB without alpha, so
            // 0xFFFF0000 is compared as 0xFF0000.
            flaeche.Pixel[5 * 120 + 7] = 0xFFFF0000u;
            fenster.ZeigeBereiche([flaeche.Gesamt], flaeche);
        });
        var id = X11Lauf.Id(f);
        // The non-ASCII title must appear both in _NET_WM_NAME and in the older WM_NAME property
        // as type STRING.
        Assert.Contains("\"Bild äö\"", X11Lauf.Rufe("xprop", "-id", id, "_NET_WM_NAME"));
        Assert.Contains("WM_NAME(STRING) = \"Bild äö\"", X11Lauf.Rufe("xprop", "-id", id, "WM_NAME"));
        Assert.Contains("Width: 120", X11Lauf.Rufe("xwininfo", "-id", id));
        Assert.Contains("Height: 80", X11Lauf.Rufe("xwininfo", "-id", id));
        X11Lauf.Warte(() => X11Lauf.Pixel(id, 7, 5) == 0xFF0000 && X11Lauf.Pixel(id, 100, 70) == 0x2060A0);
        // Reads the private _shmBild field on the host thread by reflection and casts it to bool,
        // so the field must stay a bool with that name. It must be true exactly when shared memory
        // was not disabled.
        Assert.Equal(!ohneShm, lauf.Auf(() => (bool)typeof(X11Fenster).GetField("_shmBild",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f)!));
        // FordereBildAn bringt den nächsten Takt.
        int vorher = lauf.Auf(() => takte);
        lauf.Auf(f.FordereBildAn);
        X11Lauf.Warte(() => lauf.Auf(() => takte) > vorher);
        // Verdichtende GCs verschieben das Fenster zwischen zwei Bildern, neuer Müll liegt an der alten Stelle; das Bild kommt trotzdem an.
        var muell = new List<long[]>();
        // Each of the 20 rounds forces a blocking, compacting gen-2 collection and then allocates
        // 20000 small arrays. The arrays are kept alive in the list, so they fill the space the
        // collections freed.
        for (int i = 0; i < 20; i++) { GC.Collect(2, GCCollectionMode.Forced, true, true); for (int j = 0; j < 20000; j++) muell.Add([-1, -1, -1, -1]); }
        farbe = 0xFF40C020u;
        lauf.Auf(f.FordereBildAn);
        X11Lauf.Warte(() => X11Lauf.Pixel(id, 100, 70) == 0x40C020);
    }

    [Fact]
    public void Groesse_und_Zustaende_werden_gesetzt_zurueckgelesen_und_gemeldet()
    {
        // No Xft.dpi resource is set here, so the sizes in units should equal the pixel sizes
        // xwininfo reports.
        using var lauf = new X11Lauf();
        var f = lauf.Oeffne("X11Zustand", 200, 150);
        var id = X11Lauf.Id(f);
        lauf.Auf(() => f.SetzeGroesse(new Size(260, 170)));
        X11Lauf.Warte(() => lauf.Hat(f, FensterAenderungsArt.Groesse) && lauf.Auf(() => f.Groesse) == new Size(260, 170));
        Assert.Contains("Width: 260", X11Lauf.Rufe("xwininfo", "-id", id));
        foreach (var (zustand, art, atom) in new[]
        {
            (WindowState.Maximized, FensterAenderungsArt.Maximiert, "_NET_WM_STATE_MAXIMIZED_HORZ"),
            (WindowState.Fullscreen, FensterAenderungsArt.Vollbild, "_NET_WM_STATE_FULLSCREEN"),
            (WindowState.Normal, FensterAenderungsArt.Normal, null),
            (WindowState.Minimized, FensterAenderungsArt.Minimiert, "_NET_WM_STATE_HIDDEN"),
            (WindowState.Normal, FensterAenderungsArt.Normal, null),
        })
        {
            // Normal comes twice in the list, so the queue is cleared before each step; otherwise
            // an earlier Normal report would satisfy the wait at once.
            lauf.Geleert();
            lauf.Auf(() => f.SetzeZustand(zustand));
            X11Lauf.Warte(() => lauf.Hat(f, art) && lauf.Auf(() => f.Zustand) == zustand);
            var status = X11Lauf.Rufe("xprop", "-id", id, "_NET_WM_STATE");
            // For maximised, only the horizontal atom is checked; a Normal state must carry no
            // _NET_WM_STATE_ atom at all.
            if (atom != null) Assert.Contains(atom, status);
            else Assert.DoesNotContain("_NET_WM_STATE_", status);
        }
        // After the last step restores the window from Minimized to Normal, it must be mapped and
        // visible again.
        Assert.Contains("IsViewable", X11Lauf.Rufe("xwininfo", "-id", id));
    }

    [Fact]
    public void Lage_Aktivierung_Besitzer_und_Sperre()
    {
        using var lauf = new X11Lauf();
        var a = (X11Fenster)lauf.Oeffne("X11Lage A");
        var b = (X11Fenster)lauf.Oeffne("X11Lage B");
        lauf.Auf(() => a.SetzeLage(new Point(150, 120)));
        X11Lauf.Warte(() => lauf.Auf(() => a.Lage) == new Point(150, 120));
        X11Lauf.Warte(() => lauf.Hat(a, FensterAenderungsArt.Verschoben));
        // xwininfo puts two spaces after this label, so the exact text matters.
        Assert.Contains("Absolute upper-left X:  150", X11Lauf.Rufe("xwininfo", "-id", X11Lauf.Id(a)));

        // Activating b first and then a makes each step move focus away from the other window.
        // TrimEnd removes the newline, so the id can be matched at the end of xprop's output.
        foreach (var f in new[] { b, a })
        {
            lauf.Auf(f.Aktiviere);
            X11Lauf.Warte(() => X11Lauf.Rufe("xprop", "-root", "_NET_ACTIVE_WINDOW").TrimEnd().EndsWith(X11Lauf.Id(f)));
            X11Lauf.Warte(() => lauf.Hat(f, FensterAenderungsArt.Fokus));
        }

        // Gesperrt kommt keine Eingabe an; die Größenänderung danach zeigt, daß der Klick verarbeitet ist.
        lauf.Auf(() => a.Sperre(true));
        // The click at 10,10 arrives while the window is locked; the resize request is sent after
        // it and observed through the Groesse report.
        X11Lauf.Rufe("xdotool", "mousemove", "--window", X11Lauf.Id(a), "10", "10", "click", "1");
        X11Lauf.Rufe("xdotool", "windowsize", X11Lauf.Id(a), "170", "130");
        X11Lauf.Warte(() => lauf.Hat(a, FensterAenderungsArt.Groesse));
        lauf.Auf(() => a.Sperre(false));
        X11Lauf.Rufe("xdotool", "mousemove", "--window", X11Lauf.Id(a), "20", "15", "click", "1");
        // The wait is for the release because it follows the press, so both events of the unlocked
        // click are in the queue before the assertions run.
        X11Lauf.Warte(() => lauf.Eingaben(a).Any(e => e.Art == EingabeArt.Zeigerlosgelassen));
        Assert.DoesNotContain(lauf.Eingaben(a), e => e.Lage == new Point(10, 10));
        Assert.Contains(lauf.Eingaben(a), e => e.Art == EingabeArt.Zeigergedrueckt && e.Knopf == ZeigerTasten.Primaer && e.Lage == new Point(20, 15));

        lauf.Auf(() => b.SetzeBesitzer(a));
        // xprop prints the owner as "window id # 0x…", which matches the lower-case form produced
        // by Id.
        X11Lauf.Warte(() => X11Lauf.Rufe("xprop", "-id", X11Lauf.Id(b), "WM_TRANSIENT_FOR").Contains("window id # " + X11Lauf.Id(a)));
    }

    [Fact]
    public void Schliessen_fragt_erst_und_ein_Abbruch_haelt_das_Fenster_offen()
    {
        using var lauf = new X11Lauf();
        int fragen = 0;
        bool abbrechen = true;
        // The handler runs on the host thread and reads abbrechen there, which is why the flag is
        // later changed through Auf.
        var f = lauf.Oeffne("X11Frage", vorbereite: f => f.SchliessenAngefragt += e => { fragen++; e.Cancel = abbrechen; });
        X11Lauf.Rufe("wmctrl", "-c", "X11Frage");
        X11Lauf.Warte(() => lauf.Auf(() => fragen) == 1);
        // The cancelled request must leave the loop running, report no Geschlossen and keep the
        // window viewable.
        Assert.False(lauf.Ende(300));
        Assert.False(lauf.Hat(f, FensterAenderungsArt.Geschlossen));
        Assert.Contains("IsViewable", X11Lauf.Rufe("xwininfo", "-id", X11Lauf.Id(f)));
        lauf.Auf(() => abbrechen = false);
        X11Lauf.Rufe("wmctrl", "-c", "X11Frage");
        // This is the only window, so once the second request is not cancelled Starte must return,
        // after the handler has run twice.
        Assert.True(lauf.Ende(5000));
        Assert.Equal(2, fragen);
    }

    [Fact]
    public void Xft_dpi_144_gibt_den_Massstab_1_5()
    {
        // The resource is set before the host starts. Using declarations dispose in reverse order,
        // so it is removed only after the host is disposed.
        using var dpi = new X11EingabeRessourcen("Xft.dpi: 144");
        using var lauf = new X11Lauf();
        var f = lauf.Oeffne("X11Dpi", 200, 100);
        // At scale 1.5, 200 by 100 units become 300 by 150 device pixels on screen.
        Assert.Equal(1.5, lauf.Auf(() => f.Skalierung));
        var info = X11Lauf.Rufe("xwininfo", "-id", X11Lauf.Id(f));
        Assert.Contains("Width: 300", info);
        Assert.Contains("Height: 150", info);
        // Zeigerstellen kommen in Einheiten an.
        X11Lauf.Rufe("xdotool", "mousemove", "--window", X11Lauf.Id(f), "30", "60", "click", "1");
        // A click at device pixel 30,60 divided by 1.5 gives 20,40 in units.
        X11Lauf.Warte(() => lauf.Eingaben(f).Any(e => e.Art == EingabeArt.Zeigergedrueckt && e.Lage == new Point(20, 40)));
    }

    [Fact]
    public void Eine_Groessenaenderung_liest_die_Darstellung_neu()
    {
        // GTK_THEME is removed for the host's start and then set in the process environment while
        // the host runs, so the first read and a later read differ.
        using var lauf = new X11Lauf(null, ("GTK_THEME", null));
        var neu = new ConcurrentQueue<SystemDarstellung>();
        // The handler is attached before any window exists; the queue is concurrent because the
        // test thread polls it.
        lauf.Host.SystemDarstellungGeaendert += neu.Enqueue;
        var f = lauf.Oeffne("X11Darstellung", 200, 150);
        var vorher = lauf.Auf(lauf.Host.LeseSystemDarstellung);
        Environment.SetEnvironmentVariable("GTK_THEME", "Adwaita:dark");
        // The resize is the only trigger here, and exactly one change report must follow it.
        X11Lauf.Rufe("xdotool", "windowsize", X11Lauf.Id(f), "240", "160");
        X11Lauf.Warte(() => !neu.IsEmpty);
        Assert.NotEqual(vorher, Assert.Single(neu));
        // The reported value must equal a fresh read on the host thread, so the report carries the
        // newly read look.
        Assert.Equal(Assert.Single(neu), lauf.Auf(lauf.Host.LeseSystemDarstellung));
    }

    // _NET_WM_STATE → Zustand: verborgen vor allem, Vollbild vor maximiert, eine Achse allein ist normal.
    [Theory]
    [InlineData(new uint[] { 4, 3, 1, 2 }, WindowState.Minimized)]
    [InlineData(new uint[] { 2, 4, 1 }, WindowState.Fullscreen)]
    [InlineData(new uint[] { 2, 9, 1 }, WindowState.Maximized)]
    [InlineData(new uint[] { 1 }, WindowState.Normal)]
    [InlineData(new uint[0], WindowState.Normal)]
    public void Zustand_aus_den_Atomen(uint[] atome, WindowState erwartet) =>
        Assert.Equal(erwartet, X11Zustand.Aus(atome.Select(a => (nuint)a).ToArray(), 1, 2, 3, 4));

    // Xft.dpi: nur der erste Eintrag zählt, Unlesbares gibt 1.
    [Theory]
    [InlineData("Xft.antialias: 1\nXft.dpi:\t144\nXft.dpi: 192", 1.5)]
    [InlineData("Xft.dpi: viel\nXft.dpi: 192", 1)]
    [InlineData("Xft.dpi: 0", 1)]
    [InlineData(null, 1)]
    public void Massstab_aus_den_Ressourcen(string? ressourcen, double erwartet) =>
        Assert.Equal(erwartet, LinuxMass.AusXftDpi(ressourcen));
}

/// <summary>
/// Ein LinuxHost auf eigenem Thread unter der gegebenen Umgebung; Arbeit an seinen Fenstern geht über seinen Dispatcher.
/// Dazu das Rufen von Programmen und das Warten, geteilt von allen Tests.
/// </summary>
[SupportedOSPlatform("linux")]
internal abstract class HostLauf : IDisposable
{
    /// <summary>
    /// Runs Starte for the whole life of the object; Ende joins it.
    /// </summary>
    private readonly Thread _thread;
    /// <summary>
    /// Completed on the host thread once the loop is running, or failed if Starte throws first.
    /// Continuations run asynchronously, so completing it does not run waiting code on the host
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource _bereit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Filled on the host thread and read from the test thread. Each entry holds either a
    /// FensterAenderungsArt or an EingabeEreignis, which Hat and Eingaben tell apart by type.
    /// </summary>
    private readonly ConcurrentQueue<(IHostWindow Fenster, object Was)> _meldungen = new();
    /// <summary>
    /// Touched only on the host thread: in Zeige and in the Auf call inside Dispose.
    /// </summary>
    private readonly List<IHostWindow> _fenster = new();
    private readonly SchleifeUmgebung _umgebung;
    /// <summary>
    /// Written inside the start callback before _bereit completes, so Auf sees it once the
    /// constructor has returned.
    /// </summary>
    private Dispatcher? _dispatcher;
    /// <summary>
    /// Holds the placeholder window until the first real window is shown; it is null after that.
    /// </summary>
    private IHostWindow? _halter;

    public LinuxHost Host { get; } = new();
    public Exception? Fehler { get; private set; }

    /// <param name="start">Läuft im Anwendungsstart.</param>
    /// <param name="umgebung">Umgebungsvariablen für die Dauer des Laufs.</param>
    protected HostLauf(Action<LinuxHost>? start, (string Name, string? Wert)[] umgebung)
    {
        // The variables are set before the thread starts, so the host reads them at start-up.
        _umgebung = new SchleifeUmgebung(umgebung);
        _thread = new Thread(() =>
        {
            try
            {
                // Starte blocks until the last window is gone; the callback runs once the loop
                // exists, which is where Dispatcher.Aktuell is the host's dispatcher.
                Host.Starte(() =>
                {
                    _dispatcher = Dispatcher.Aktuell;
                    start?.Invoke(Host);
                    // Ein ungezeigtes Fenster hält die Schleife am Leben, bis der Test seines öffnet.
                    _halter = Host.ErzeugeFenster(new FensterOptionen("Halter", 10, 10));
                    _bereit.SetResult();
                });
            }
            catch (Exception e) { Fehler = e; _bereit.TrySetException(e); }
        }) { IsBackground = true };
        // As a background thread, a hung Starte does not keep the test process alive.
        _thread.Start();
        Assert.True(_bereit.Task.Wait(20000), "Starte kam nicht in Gang");
    }

    /// <summary>Auf dem Thread des Hosts: meldet, was das Fenster ändert und eingibt, bereitet es vor und zeigt es.</summary>
    protected T Zeige<T>(T f, Action<T>? vorbereite) where T : IHostWindow
    {
        // Handlers are attached before Zeige so the first reports after showing are captured.
        f.Geaendert += a => _meldungen.Enqueue((f, a.Art));
        f.Eingabe += e => _meldungen.Enqueue((f, e));
        vorbereite?.Invoke(f);
        f.Zeige();
        _fenster.Add(f);
        (_halter as IDisposable)?.Dispose();
        _halter = null;
        return f;
    }

    /// <summary>
    /// Enumerating the ConcurrentQueue walks a snapshot, so the host thread can keep adding entries
    /// during the scan.
    /// </summary>
    public bool Hat(IHostWindow f, FensterAenderungsArt art) => _meldungen.Any(m => m.Fenster == f && m.Was is FensterAenderungsArt a && a == art);
    public List<EingabeEreignis> Eingaben(IHostWindow f) => _meldungen.Where(m => m.Fenster == f).Select(m => m.Was).OfType<EingabeEreignis>().ToList();
    public void Geleert() => _meldungen.Clear();

    /// <summary>Wartet, bis die Eingaben des Fensters die Bedingung erfüllen, und gibt sie zurück.</summary>
    public List<EingabeEreignis> Bis(IHostWindow f, Func<List<EingabeEreignis>, bool> bedingung) => Warte(() => Eingaben(f), bedingung);

    /// <summary>Führt die Arbeit auf dem Thread des Hosts aus.</summary>
    public T Auf<T>(Func<T> arbeit)
    {
        // Work is posted at Level1 and the caller waits up to 10 seconds. An exception thrown by
        // the work comes back from Result wrapped in an AggregateException.
        var fertig = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher!.Post(DispatcherPrioritaet.Level1, () =>
        {
            try { fertig.SetResult(arbeit()); }
            catch (Exception e) { fertig.SetException(e); }
        });
        Assert.True(fertig.Task.Wait(10000), "Der Host-Thread antwortet nicht");
        return fertig.Task.Result;
    }

    public void Auf(Action arbeit) => Auf(() => { arbeit(); return 0; });

    /// <summary>Ob Starte binnen der Frist zurückgekehrt ist.</summary>
    public bool Ende(int ms) => _thread.Join(ms);

    /// <summary>Schließt die Fenster; damit muß Starte ohne Fehler enden.</summary>
    public void Dispose()
    {
        try
        {
            // Auf is used only while the thread is alive; once Starte has returned, nothing would
            // run the posted work. The placeholder is added to the list, and if it is null the
            // as-cast skips it.
            if (_thread.IsAlive) Auf(() => { foreach (var f in _fenster.Append(_halter)) (f as IDisposable)?.Dispose(); });
            Assert.True(Ende(10000), "Starte endet nicht mit dem letzten Fenster");
            Assert.Null(Fehler);
        }
        finally
        {
            // Runs even when an assertion fails, so the host and the environment variables are
            // always released.
            Host.Dispose();
            _umgebung.Dispose();
        }
    }

    /// <summary>Ruft ein Programm und gibt seine Ausgabe zurück, endet es mit Fehler samt der Fehlerausgabe.</summary>
    public static string Rufe(string programm, params string[] argumente) => Programm(programm, argumente).Ausgabe;

    /// <summary>Ruft ein Programm: sein Rückgabewert und seine Ausgabe, endet es mit Fehler samt der Fehlerausgabe.</summary>
    public static (int Code, string Ausgabe) Programm(string programm, params string[] argumente)
    {
        using var p = Process.Start(new ProcessStartInfo(programm, argumente) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are read asynchronously before waiting, so a full pipe cannot block the
        // child while it is waited on.
        var aus = p.StandardOutput.ReadToEndAsync();
        var fehler = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(20000), programm + " hängt");
        // The exit code is returned, not checked; error output is appended only on a non-zero
        // code.
        return (p.ExitCode, p.ExitCode == 0 ? aus.Result : aus.Result + fehler.Result);
    }

    /// <summary>Liest, bis der Wert die Bedingung erfüllt (höchstens 15 s), und gibt ihn zurück.</summary>
    public static T Warte<T>(Func<T> lies, Func<T, bool> bedingung, string was = "die Bedingung")
    {
        // The assertion comes only after a failed read, so at least one read always happens; reads
        // repeat every 20 ms until the 15-second deadline.
        var ende = Environment.TickCount64 + 15000;
        T wert;
        while (!bedingung(wert = lies()))
        {
            Assert.True(Environment.TickCount64 < ende, "Gewartet auf " + was);
            Thread.Sleep(20);
        }
        return wert;
    }

    /// <summary>Wartet, bis die Bedingung gilt (höchstens 15 s).</summary>
    public static void Warte(Func<bool> bedingung, string was = "die Bedingung") => Warte(bedingung, b => b, was);
}

/// <summary>Ein LinuxHost auf eigenem Thread unter X11.</summary>
[SupportedOSPlatform("linux")]
internal class X11Lauf(Action<LinuxHost>? start = null, params (string Name, string? Wert)[] umgebung)
    : HostLauf(start, [("WAYLAND_DISPLAY", null), ("WELLAVIK_UI_BACKEND", null), .. umgebung])
{
    /// <summary>Öffnet ein Fenster und wartet, bis es auf dem Schirm ist.</summary>
    public IHostWindow Oeffne(string titel, double breite = 160, double hoehe = 120, Action<IHostWindow>? vorbereite = null)
    {
        // Creating and showing run on the host thread; polling xwininfo runs on the test thread
        // until the server reports the window as viewable.
        var f = Auf(() => Zeige(Host.ErzeugeFenster(new FensterOptionen(titel, breite, hoehe)), vorbereite));
        Warte(() => Rufe("xwininfo", "-id", Id(f)).Contains("IsViewable"));
        return f;
    }

    /// <summary>
    /// Formats the X window id as 0x plus lower-case hex, the form xprop and xwininfo print and
    /// xdotool accepts.
    /// </summary>
    public static string Id(IHostWindow f) => "0x" + ((X11Fenster)f).Fenster.ToString("x", CultureInfo.InvariantCulture);

    /// <summary>Das Pixel eines Fensters als 0xRRGGBB, gelesen mit import.</summary>
    public static uint Pixel(string id, int x, int y)
    {
        // The shell pipeline crops one pixel at x,y, writes it as raw 8-bit RGB, dumps it as hex
        // with od and strips spaces and newlines. A blue-grey pixel comes back as "2060a0", which
        // gives three bytes.
        var rgb = Convert.FromHexString(Rufe("sh", "-c", $"import -window {id} -crop 1x1+{x}+{y} -depth 8 rgb:- | od -An -tx1 | tr -d ' \\n'"));
        // The three bytes 0x20, 0x60, 0xA0 combine to 0x2060A0. Any other length gives 0xFFFFFFFF,
        // which no 24-bit colour equals, so a waiting caller keeps polling.
        return rgb.Length == 3 ? (uint)(rgb[0] << 16 | rgb[1] << 8 | rgb[2]) : 0xFFFFFFFF;
    }
}
