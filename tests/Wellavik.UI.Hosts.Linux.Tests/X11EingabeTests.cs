using System.Diagnostics;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Eingabe und Zwischenablage eines X11-Fensters, getrieben von xdotool und xclip gegen Xvfb mit openbox.</summary>
public class X11EingabeTests
{
    [Fact]
    public void X11Eingabe_Tasten_DruckLoslassenWiederholungModifikatoren()
    {
        using var f = new X11EingabeFenster();
        // Gehalten, bis die Wiederholung des Servers einsetzt (mit erkennbarer Wiederholung ohne Loslassen dazwischen).
        f.Xdotool("keydown a");
        f.Bis(l => l.Any(e => e.Wiederholt));
        f.Xdotool("keyup a key ctrl+shift+b");
        var tasten = f.Bis(l => l.Any(e => e.Art == EingabeArt.Taste && e.Key == Key.B && !e.Gedrueckt))
            .Where(e => e.Art == EingabeArt.Taste).Select(e => (e.Key, e.Gedrueckt, e.Wiederholt, e.Modifikatoren)).ToList();
        Assert.Equal(new[] { (Key.A, true, false, ModifierKeys.Keine), (Key.A, true, true, ModifierKeys.Keine) }, tasten.Take(2));
        Assert.Equal((Key.A, false, false, ModifierKeys.Keine), tasten.Last(t => t.Key == Key.A));
        Assert.Single(tasten, t => t.Key == Key.A && !t.Gedrueckt);
        Assert.Contains((Key.B, true, false, ModifierKeys.Control | ModifierKeys.Shift), tasten);
        Assert.Contains((Key.StrgLinks, true, false, ModifierKeys.Keine), tasten);
    }

    [Fact]
    public void X11Eingabe_Text_AuchNichtAscii_OhneSteuerzeichen()
    {
        using var f = new X11EingabeFenster();
        f.Auf(() => f.Fenster.SetzeTexteingabe(new TexteingabeZustand(true, true, new Rect(5, 5, 1, 12))));
        // xdotool legt "ä" kurz auf eine freie Taste; die Pause hält die Belegung, bis das Fenster die Taste gelesen hat.
        f.Xdotool("type --delay 150 aä");
        f.Xdotool("key Escape Return BackSpace ctrl+c");
        f.Xdotool("type z");
        var texte = f.Bis(l => l.Any(e => e.Text == "z")).Where(e => e.Art == EingabeArt.Text).Select(e => e.Text!);
        Assert.Equal(new[] { "a", "ä", "z" }, texte);
        f.Auf(() => f.Fenster.SetzeTexteingabe(default));
        f.Xdotool("type q");
        Assert.Contains(f.Bis(l => l.Any(e => e.Key == Key.Q && !e.Gedrueckt)), e => e.Text == "q");
    }

    [Fact]
    public void X11Eingabe_ZeigerKnoepfeRad_AnDerFensterstelle_Skaliert()
    {
        using var dpi = new X11EingabeRessourcen("Xft.dpi: 144");
        using var f = new X11EingabeFenster();
        Assert.Equal(1.5, f.Fenster.Skalierung);
        var stelle = new Point(20, 30);
        // Schritt für Schritt: xdotool versetzt den Zeiger sofort, die Knöpfe aber über die Warteschlange des Servers.
        f.Xdotool($"mousemove --window {f.Id} 30 45");
        f.Bis(l => l.Any(e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == stelle));
        f.Xdotool("click 1 click 4 click 7 mousedown 3");
        f.Bis(l => l.Any(e => e.Knopf == ZeigerTasten.Rechts));
        f.Xdotool($"mousemove --window {f.Id} 60 90");
        f.Bis(l => l.Any(e => e.Lage == new Point(40, 60)));
        f.Xdotool("mouseup 3");
        f.Bis(l => l.Any(e => e.Knopf == ZeigerTasten.Rechts && e.Art == EingabeArt.Zeigerlosgelassen));
        f.Xdotool("mousemove 1000 700");
        var l = f.Bis(l => l[^1].Art == EingabeArt.Zeigerverloren);
        Assert.Equal(EingabeArt.Zeigerverloren, l[^1].Art);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == stelle && e.ZeigerArt == ZeigerArt.Gebunden && e.Gehalten == ZeigerTasten.Keine);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigergedrueckt && e.Lage == stelle && e.Knopf == ZeigerTasten.Primaer && e.Gehalten == ZeigerTasten.Primaer);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerlosgelassen && e.Knopf == ZeigerTasten.Primaer && e.Gehalten == ZeigerTasten.Keine);
        // Je Raste ein Radereignis (nur beim Drücken); 4 ist senkrecht nach oben, 7 waagrecht nach rechts.
        Assert.Equal(new[] { (0.0, 1.0), (1.0, 0.0) }, l.Where(e => e.Art == EingabeArt.Rad).Select(e => (e.DeltaX, e.DeltaY)));
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == new Point(40, 60) && e.Gehalten == ZeigerTasten.Rechts);
    }

    [Fact]
    public void X11Eingabe_Zwischenablage_LesenEigenUndVonXclip()
    {
        using var f = new X11EingabeFenster();
        Assert.True(f.Auf(() => f.Fenster.SchreibeText("eigen")));
        Assert.Equal("eigen", f.Auf(() => f.Fenster.LeseText()));
        // Ein anderes Programm übernimmt die Ablage: gelesen wird dann dessen Text.
        using var xclip = Process.Start(new ProcessStartInfo("xclip", "-quiet -selection clipboard -i") { RedirectStandardInput = true, RedirectStandardError = true })!;
        xclip.StandardInput.Write("Grüße aus xclip");
        xclip.StandardInput.Close();
        try { Assert.Equal("Grüße aus xclip", X11EingabeFenster.Warte(() => f.Auf(() => f.Fenster.LeseText()), t => t == "Grüße aus xclip")); }
        finally { xclip.Kill(); }
    }

    [Theory]
    [InlineData("UTF8_STRING", "Grüße vom Host")]
    [InlineData("TARGETS", "TARGETS\nUTF8_STRING\ntext/plain;charset=utf-8\n")]
    [InlineData("STRING", null)]   // kein angebotenes Ziel: Absage
    public void X11Eingabe_Zwischenablage_SchreibenFuerXclip(string ziel, string? erwartet)
    {
        using var f = new X11EingabeFenster();
        Assert.True(f.Auf(() => f.Fenster.SchreibeText("Grüße vom Host")));
        var (code, ausgabe) = X11EingabeFenster.Programm("xclip", $"-selection clipboard -o -t {ziel}");
        Assert.Equal(erwartet, code == 0 ? ausgabe : null);
    }

    [Fact]
    public void X11Eingabe_Cursor_BenanntVerborgenBild_OhneXFehler()
    {
        using var f = new X11EingabeFenster();
        int fehler = X11Verbindung.Fehler;
        f.Xdotool($"mousemove --window {f.Id} 50 50");
        var vorher = X11EingabeFenster.Zeigerbild();
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(CursorArt.Text)));
        Assert.NotEqual(vorher, X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b != vorher));
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(CursorArt.Verborgen)));
        Assert.Equal("1 1 0 0 0", X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b.StartsWith("1 1 ")));
        var pixel = Enumerable.Repeat(0xFF336699u, 6 * 4).ToArray();
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(new BitmapSource(6, 4, pixel), 2, 3)));
        Assert.Equal("6 4 2 3 24", X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b.StartsWith("6 4 ")));
        Assert.Equal(fehler, X11Verbindung.Fehler);
    }
}

/// <summary>Ein Fenster von <see cref="LinuxHost"/> unter X11 auf eigenem Thread, samt seinen Eingaben.</summary>
internal sealed class X11EingabeFenster : IDisposable
{
    private readonly SchleifeUmgebung _umgebung;
    private readonly Thread _thread;
    private readonly List<EingabeEreignis> _ereignisse = [];
    private Dispatcher? _dispatcher;
    private Exception? _fehler;

    public X11Fenster Fenster { get; private set; } = null!;

    public string Id => "0x" + Fenster.Fenster.ToString("x");

    public X11EingabeFenster()
    {
        _umgebung = new SchleifeUmgebung(("WAYLAND_DISPLAY", null), ("WELLAVIK_UI_BACKEND", "x11"), ("NO_AT_BRIDGE", "1"),
            ("DBUS_SESSION_BUS_ADDRESS", null), ("LC_ALL", "C.UTF-8"));
        var bereit = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            try
            {
                using var host = new LinuxHost();
                host.Starte(() =>
                {
                    Fenster = (X11Fenster)host.ErzeugeFenster(new FensterOptionen("X11Eingabe", 200, 150));
                    Fenster.Eingabe += e => { lock (_ereignisse) _ereignisse.Add(e); };
                    Fenster.Zeige();
                    _dispatcher = Dispatcher.Aktuell;
                    bereit.Set();
                });
            }
            catch (Exception e) { _fehler = e; }
            bereit.Set();
        }) { IsBackground = true };
        _thread.Start();
        Assert.True(bereit.Wait(10000));
        Assert.Null(_fehler);
        Warte(() => Programm("xwininfo", "-id " + Id).Ausgabe, a => a.Contains("IsViewable"));
        Xdotool($"windowactivate --sync {Id}");
    }

    /// <summary>Führt die Arbeit auf dem Thread des Fensters aus und gibt ihr Ergebnis.</summary>
    public T Auf<T>(Func<T> arbeit)
    {
        T ergebnis = default!;
        Exception? fehler = null;
        var fertig = new ManualResetEventSlim();
        _dispatcher!.Post(DispatcherPrioritaet.Level1, () =>
        {
            try { ergebnis = arbeit(); } catch (Exception e) { fehler = e; }
            fertig.Set();
        });
        Assert.True(fertig.Wait(10000), "Der Fensterthread antwortet nicht.");
        if (fehler != null) throw new AggregateException(fehler);
        return ergebnis;
    }

    public void Auf(Action arbeit) => Auf(() => { arbeit(); return 0; });

    /// <summary>Wartet, bis die bisher gemeldeten Eingaben die Bedingung erfüllen, und gibt sie.</summary>
    public List<EingabeEreignis> Bis(Func<List<EingabeEreignis>, bool> bedingung) =>
        Warte(() => { lock (_ereignisse) return _ereignisse.ToList(); }, bedingung);

    public void Xdotool(string argumente)
    {
        var (code, ausgabe) = Programm("xdotool", argumente);
        Assert.True(code == 0, $"xdotool {argumente}: {ausgabe}");
    }

    public static T Warte<T>(Func<T> lies, Func<T, bool> bedingung)
    {
        var ende = Environment.TickCount64 + 5000;
        T wert;
        while (!bedingung(wert = lies()) && Environment.TickCount64 < ende) Thread.Sleep(20);
        return wert;
    }

    public static (int Code, string Ausgabe) Programm(string name, string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo(name, argumente) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var ausgabe = p.StandardOutput.ReadToEndAsync();
        var fehler = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(10000), name + " hängt.");
        return (p.ExitCode, p.ExitCode == 0 ? ausgabe.Result : ausgabe.Result + fehler.Result);
    }

    /// <summary>Breite, Höhe, Brennpunkt und Zahl der deckenden Pixel des Zeigers, den der Server gerade zeigt (XFixes).</summary>
    public static string Zeigerbild() => Programm("/usr/bin/python3", "-c \"from Xlib import display; d = display.Display(); d.xfixes_query_version(); "
        + "b = d.xfixes_get_cursor_image(d.screen().root); print(b.width, b.height, b.xhot, b.yhot, sum(1 for p in b.cursor_image if p >> 24))\"").Ausgabe.Trim();

    public void Dispose()
    {
        if (_dispatcher != null && _thread.IsAlive) Auf(() => Fenster.Dispose());
        Assert.True(_thread.Join(10000), "Starte ist nicht zurückgekehrt.");
        _umgebung.Dispose();
        Assert.Null(_fehler);
    }
}

/// <summary>Setzt X-Ressourcen (xrdb) für die Dauer eines Tests und stellt die alten danach wieder her.</summary>
internal sealed class X11EingabeRessourcen : IDisposable
{
    private readonly string _alt = X11EingabeFenster.Programm("xrdb", "-query").Ausgabe;

    public X11EingabeRessourcen(string ressourcen) => Lade("-merge", ressourcen);

    private static void Lade(string art, string ressourcen)
    {
        using var p = Process.Start(new ProcessStartInfo("xrdb", "-nocpp " + art) { RedirectStandardInput = true })!;
        p.StandardInput.Write(ressourcen);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(10000));
    }

    public void Dispose()
    {
        if (_alt.Length == 0) X11EingabeFenster.Programm("xrdb", "-remove");
        else Lade("-load", _alt);
    }
}
