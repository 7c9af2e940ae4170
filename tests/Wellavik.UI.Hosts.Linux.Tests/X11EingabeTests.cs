/*
 * Drives a real X11 window of the host with outside tools and checks the input events and
 * clipboard answers it reports. Each test builds an X11EingabeFenster, which opens a 200×150
 * window through X11Lauf, activates it and keeps its input events. Bis polls that event list until
 * a condition holds, and Auf runs code on the window's thread. xdotool plays the user and xclip
 * plays another clipboard program. A python3-xlib one-liner reads the shown cursor back through
 * XFixes. X11EingabeRessourcen changes X resources with xrdb for one test and restores the earlier
 * set on Dispose.
 */
using System.Diagnostics;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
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
        // The server only starts repeating after its delay, so this waits for the first event
        // marked as repeated instead of sleeping for a fixed time.
        f.Bis(l => l.Any(e => e.Wiederholt));
        // One xdotool call releases A and then sends a full Control+Shift+B chord. The wait below
        // ends on the release of B, so every earlier key event is already in the list.
        f.Xdotool("keyup a key ctrl+shift+b");
        var tasten = f.Bis(l => l.Any(e => e.Art == EingabeArt.Taste && e.Key == Key.B && !e.Gedrueckt))
            .Where(e => e.Art == EingabeArt.Taste).Select(e => (e.Key, e.Gedrueckt, e.Wiederholt, e.Modifikatoren)).ToList();
        // The first two events are the press of A and a repeated press, with no release between
        // them.
        Assert.Equal(new[] { (Key.A, true, false, ModifierKeys.Keine), (Key.A, true, true, ModifierKeys.Keine) }, tasten.Take(2));
        Assert.Equal((Key.A, false, false, ModifierKeys.Keine), tasten.Last(t => t.Key == Key.A));
        // Exactly one release of A, so the repeats did not come as press/release pairs.
        Assert.Single(tasten, t => t.Key == Key.A && !t.Gedrueckt);
        Assert.Contains((Key.B, true, false, ModifierKeys.Control | ModifierKeys.Shift), tasten);
        // The press of the left Control key itself carries no modifiers, while B pressed under the
        // chord carries Control and Shift.
        Assert.Contains((Key.StrgLinks, true, false, ModifierKeys.Keine), tasten);
    }

    [Fact]
    public void X11Eingabe_Text_AuchNichtAscii_OhneSteuerzeichen()
    {
        using var f = new X11EingabeFenster();
        // Turns text input on with a caret rectangle. Text events are expected only while it is
        // on.
        f.Auf(() => f.Fenster.SetzeTexteingabe(new TexteingabeZustand(true, true, new Rect(5, 5, 1, 12))));
        // xdotool legt "ä" kurz auf eine freie Taste; die Pause hält die Belegung, bis das Fenster die Taste gelesen hat.
        f.Xdotool("type --delay 150 aä");
        // Escape, Return, BackSpace and Control+C yield no Text events, so only "a", "ä" and "z"
        // remain.
        f.Xdotool("key Escape Return BackSpace ctrl+c");
        f.Xdotool("type z");
        var texte = f.Bis(l => l.Any(e => e.Text == "z")).Where(e => e.Art == EingabeArt.Text).Select(e => e.Text!);
        Assert.Equal(new[] { "a", "ä", "z" }, texte);
        // default switches text input off again.
        f.Auf(() => f.Fenster.SetzeTexteingabe(default));
        f.Xdotool("type q");
        // Even with text input off, an event up to the release of Q still carries the text "q".
        Assert.Contains(f.Bis(l => l.Any(e => e.Key == Key.Q && !e.Gedrueckt)), e => e.Text == "q");
    }

    [Fact]
    public void X11Eingabe_Totetaste_GibtText_OhneTasteMitCode0()
    {
        using var f = new X11EingabeFenster();
        try
        {
            // Switches to the German layout so dead_acute exists. The finally block sets "us" back
            // for the tests that follow.
            X11Lauf.Rufe("setxkbmap", "de");
            f.Auf(() => f.Fenster.SetzeTexteingabe(new TexteingabeZustand(true, true, new Rect(5, 5, 1, 12))));
            // Die Eingabemethode reicht "é" als Tastendruck mit Code 0 weiter, der nie losgelassen wird.
            f.Xdotool("key dead_acute e dead_acute e");
            var l = f.Bis(l => l.Count(e => e.Text == "é") == 2);
            // Neither a key event with Key.None nor a repeat may appear, even though the
            // unreleased code-0 press from the input method arrives twice.
            Assert.DoesNotContain(l, e => e.Art == EingabeArt.Taste && (e.Key == Key.None || e.Wiederholt));
        }
        finally { X11Lauf.Rufe("setxkbmap", "us"); }
    }

    [Fact]
    public void X11Eingabe_TasteSchliesstFenster_LaufEndetSauber()
    {
        using var f = new X11EingabeFenster();
        // The handler disposes the window from inside its own event dispatch.
        f.Auf(() => f.Fenster.Eingabe += e => { if (e.Key == Key.Escape) f.Fenster.Dispose(); });
        f.Xdotool("type a");
        f.Bis(l => l.Any(e => e.Text == "a"));
        f.Xdotool("key Escape");
        // Ende waits up to 10000 ms. True means the window's run ended after the close triggered
        // by the key.
        Assert.True(f.Ende(10000), "Starte endet nicht mit dem Schließen durch die Taste");
    }

    [Fact]
    public void X11Eingabe_ZeigerKnoepfeRad_AnDerFensterstelle_Skaliert()
    {
        // Created before the window; 144 dpi against the usual 96 gives the scale 1.5 asserted
        // next.
        using var dpi = new X11EingabeRessourcen("Xft.dpi: 144");
        using var f = new X11EingabeFenster();
        Assert.Equal(1.5, f.Fenster.Skalierung);
        // Device position (30, 45) divided by 1.5 gives this window position (20, 30).
        var stelle = new Point(20, 30);
        // Schritt für Schritt: xdotool versetzt den Zeiger sofort, die Knöpfe aber über die Warteschlange des Servers.
        f.Xdotool($"mousemove --window {f.Id} 30 45");
        f.Bis(l => l.Any(e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == stelle));
        // Buttons 4 and 7 are wheel clicks; button 3 stays held for the move below.
        f.Xdotool("click 1 click 4 click 7 mousedown 3");
        f.Bis(l => l.Any(e => e.Knopf == ZeigerTasten.Rechts));
        f.Xdotool($"mousemove --window {f.Id} 60 90");
        // (60, 90) / 1.5 = (40, 60), reported while the right button is still held.
        f.Bis(l => l.Any(e => e.Lage == new Point(40, 60)));
        f.Xdotool("mouseup 3");
        f.Bis(l => l.Any(e => e.Knopf == ZeigerTasten.Rechts && e.Art == EingabeArt.Zeigerlosgelassen));
        f.Xdotool("mousemove 1000 700");
        // Moving far outside the 200×150 window must end the list with Zeigerverloren.
        var l = f.Bis(l => l[^1].Art == EingabeArt.Zeigerverloren);
        Assert.Equal(EingabeArt.Zeigerverloren, l[^1].Art);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == stelle && e.ZeigerArt == ZeigerArt.Gebunden && e.Gehalten == ZeigerTasten.Keine);
        // The press event already counts its own button as held, and the release event no longer
        // does.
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
        // Taking over ownership is asynchronous, so Warte rereads the clipboard until xclip's text
        // appears.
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
        // xclip asks the window's clipboard for the given target and prints the answer.
        var (code, ausgabe) = X11EingabeFenster.Programm("xclip", "-selection", "clipboard", "-o", "-t", ziel);
        // A nonzero exit code counts as null. UTF8_STRING returns the text, TARGETS lists three
        // names, and STRING is refused.
        Assert.Equal(erwartet, code == 0 ? ausgabe : null);
    }

    [Fact]
    public void X11Eingabe_Cursor_BenanntVerborgenBild_OhneXFehler()
    {
        using var f = new X11EingabeFenster();
        // Counts X errors before the cursor changes; the last assert requires the count to be
        // unchanged.
        int fehler = X11Verbindung.Fehler;
        f.Xdotool($"mousemove --window {f.Id} 50 50");
        var vorher = X11EingabeFenster.Zeigerbild();
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(CursorArt.Text)));
        // The named text cursor must replace the image captured before.
        Assert.NotEqual(vorher, X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b != vorher));
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(CursorArt.Verborgen)));
        // Hidden means a 1×1 image with hotspot (0, 0) and no opaque pixel.
        Assert.Equal("1 1 0 0 0", X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b.StartsWith("1 1 ")));
        // 6 × 4 = 24 pixels, each with alpha 0xFF.
        var pixel = Enumerable.Repeat(0xFF336699u, 6 * 4).ToArray();
        f.Auf(() => f.Fenster.SetzeCursor(new Cursor(new BitmapSource(6, 4, pixel), 2, 3)));
        // Width 6, height 4, hotspot (2, 3) as passed, and all 24 pixels opaque.
        Assert.Equal("6 4 2 3 24", X11EingabeFenster.Warte(X11EingabeFenster.Zeigerbild, b => b.StartsWith("6 4 ")));
        Assert.Equal(fehler, X11Verbindung.Fehler);
    }
}

/// <summary>Ein Fenster von <see cref="LinuxHost"/> unter X11 auf eigenem Thread, aktiviert, samt seinen Eingaben.</summary>
internal sealed class X11EingabeFenster : X11Lauf
{
    /// <summary>
    /// Turns off the accessibility bridge, removes the session bus address and forces a UTF-8
    /// locale for the window's process environment.
    /// </summary>
    public X11EingabeFenster() : base(null, ("NO_AT_BRIDGE", "1"), ("DBUS_SESSION_BUS_ADDRESS", null), ("LC_ALL", "C.UTF-8"))
    {
        Fenster = (X11Fenster)Oeffne("X11Eingabe", 200, 150);
        // --sync waits until the window is active, so the keys typed later reach it.
        Xdotool($"windowactivate --sync {Id}");
    }

    public X11Fenster Fenster { get; }

    /// <summary>
    /// Hides the inherited static Id(window) with the id of this test's window.
    /// </summary>
    public new string Id => X11Lauf.Id(Fenster);

    /// <summary>Wartet, bis die bisher gemeldeten Eingaben die Bedingung erfüllen, und gibt sie.</summary>
    public List<EingabeEreignis> Bis(Func<List<EingabeEreignis>, bool> bedingung) => Bis(Fenster, bedingung);

    /// <summary>
    /// Splits on single spaces, so an argument containing a space cannot be passed through here.
    /// </summary>
    public void Xdotool(string argumente)
    {
        var (code, ausgabe) = Programm("xdotool", argumente.Split(' '));
        Assert.True(code == 0, $"xdotool {argumente}: {ausgabe}");
    }

    /// <summary>Breite, Höhe, Brennpunkt und Zahl der deckenden Pixel des Zeigers, den der Server gerade zeigt (XFixes).</summary>
    public static string Zeigerbild() => Rufe("/usr/bin/python3", "-c", "from Xlib import display; d = display.Display(); d.xfixes_query_version(); "
        + "b = d.xfixes_get_cursor_image(d.screen().root); print(b.width, b.height, b.xhot, b.yhot, sum(1 for p in b.cursor_image if p >> 24))").Trim();
}

/// <summary>Setzt X-Ressourcen (xrdb) für die Dauer eines Tests und stellt die alten danach wieder her.</summary>
internal sealed class X11EingabeRessourcen : IDisposable
{
    /// <summary>
    /// Snapshot taken when the object is built, before the merge in the constructor changes
    /// anything.
    /// </summary>
    private readonly string _alt = X11Lauf.Rufe("xrdb", "-query");

    /// <summary>
    /// -merge only adds or overrides the given entries and keeps the rest.
    /// </summary>
    public X11EingabeRessourcen(string ressourcen) => Lade("-merge", ressourcen);

    private static void Lade(string art, string ressourcen)
    {
        // -nocpp feeds the text to xrdb without running the C preprocessor over it.
        using var p = Process.Start(new ProcessStartInfo("xrdb", "-nocpp " + art) { RedirectStandardInput = true })!;
        p.StandardInput.Write(ressourcen);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(10000));
    }

    public void Dispose()
    {
        // With no earlier resources everything is removed; otherwise -load replaces the merged set
        // with the snapshot.
        if (_alt.Length == 0) X11Lauf.Rufe("xrdb", "-remove");
        else Lade("-load", _alt);
    }
}
