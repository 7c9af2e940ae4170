using System.Runtime.Versioning;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Eingabe eines Wayland-Fensters auf sway headless: Tastatur über wtype, Zeiger über zwlr_virtual_pointer_v1,
/// Texteingabe über eine Eingabemethode (zwp_input_method_v2), Zwischenablage mit wl-copy/wl-paste, Zeiger im Bild mit grim -c.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class WaylandEingabeTests
{
    [Fact]
    public void Tastatur_gibt_Tasten_Text_Modifikatoren_und_Wiederholung()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlTasten");
        // Jeder wtype-Lauf bringt eine eigene virtuelle Tastatur und nimmt sie wieder mit: der Sitz verliert die
        // Fähigkeit und bekommt sie zurück, der Host braucht dann ein neues wl_keyboard. Die Pause am Anfang
        // läßt ihm Zeit, es sich zu holen.
        X11Lauf.Rufe("wtype", "-s", "300", "aé");
        lauf.Bis(f, l => l.Count(e => e.Art == EingabeArt.Text) == 2);
        X11Lauf.Rufe("wtype", "-s", "300", "-M", "ctrl", "-k", "b", "-m", "ctrl", "-P", "c", "-s", "900", "-p", "c");
        var l = lauf.Bis(f, l => l.Any(e => e.Key == Key.C && !e.Gedrueckt));
        var texte = l.Where(e => e.Art == EingabeArt.Text).Select(e => e.Text).ToList();
        Assert.Equal(["a", "é", "c"], texte.Take(3));
        // Die Wiederholung des Hosts: nach der Verzögerung wiederholt die gehaltene Taste samt Text.
        Assert.True(texte.Count(t => t == "c") > 1);
        Assert.Contains(l, e => e.Art == EingabeArt.Taste && e.Key == Key.C && e.Gedrueckt && e.Wiederholt);
        Assert.Single(l, e => e.Art == EingabeArt.Taste && e.Key == Key.C && !e.Gedrueckt);
        Assert.Contains(l, e => e.Art == EingabeArt.Taste && e.Key == Key.A && e.Gedrueckt && !e.Wiederholt && e.Modifikatoren == ModifierKeys.Keine);
        // Mit Strg: die Taste samt Modifikator, aber kein Text.
        Assert.Contains(l, e => e.Art == EingabeArt.Taste && e.Key == Key.B && e.Gedrueckt && e.Modifikatoren == ModifierKeys.Control);
        Assert.DoesNotContain("b", texte);
    }

    [Fact]
    public void Zeiger_Knoepfe_und_Rad_kommen_an_der_Fensterstelle_an()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlZeiger");
        var (x, y, _, _) = WaylandLauf.Inhalt(WaylandLauf.Knoten("WlZeiger")!);
        using var zeiger = new WaylandZeiger();
        zeiger.Hinein(lauf, f, x + 20, y + 30);
        zeiger.Taste(0x110, true);
        zeiger.Taste(0x111, true);
        zeiger.Bewege(x + 40, y + 35);
        zeiger.Taste(0x111, false);
        zeiger.Taste(0x110, false);
        zeiger.Rad(0, 1);
        zeiger.Rad(1, -2);
        var l = lauf.Bis(f, l => l.Count(e => e.Art == EingabeArt.Rad) == 2);
        var stelle = new Point(20, 30);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == stelle && e.ZeigerArt == ZeigerArt.Gebunden);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigergedrueckt && e.Lage == stelle && e.Knopf == ZeigerTasten.Primaer && e.Gehalten == ZeigerTasten.Primaer);
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigergedrueckt && e.Knopf == ZeigerTasten.Rechts && e.Gehalten == (ZeigerTasten.Primaer | ZeigerTasten.Rechts));
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerbewegt && e.Lage == new Point(40, 35) && e.Gehalten == (ZeigerTasten.Primaer | ZeigerTasten.Rechts));
        Assert.Contains(l, e => e.Art == EingabeArt.Zeigerlosgelassen && e.Knopf == ZeigerTasten.Primaer && e.Gehalten == ZeigerTasten.Keine);
        // Eine Raste nach unten gibt −1 senkrecht, zwei nach links −2 waagrecht.
        Assert.Equal([(0.0, -1.0), (-2.0, 0.0)], l.Where(e => e.Art == EingabeArt.Rad).Select(e => (e.DeltaX, e.DeltaY)));
        Assert.All(l.Where(e => e.Art == EingabeArt.Rad), e => Assert.Equal(new Point(40, 35), e.Lage));
    }

    [Fact]
    public void Texteingabe_v3_bringt_Vorlaeufiges_und_Uebernommenes_der_Eingabemethode()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlText");
        lauf.Auf(() => f.SetzeTexteingabe(new TexteingabeZustand(true, true, new Rect(5, 5, 1, 12))));
        using var methode = new WaylandMethode();
        X11Lauf.Warte(() => methode.Aktiv);
        methode.Vorlaeufig("äb", 2);
        var k = lauf.Bis(f, l => l.Any(e => e.Art == EingabeArt.Komposition)).Single(e => e.Art == EingabeArt.Komposition);
        // Die Marke kommt in UTF-8-Bytes (2 = hinter „ä“) und geht in UTF-16-Einheiten hinaus.
        Assert.Equal(("äb", 1), (k.Text, k.Marke));
        methode.Uebernimm("äbc");
        Assert.Equal("äbc", lauf.Bis(f, l => l.Any(e => e.Art == EingabeArt.Text)).Single(e => e.Art == EingabeArt.Text).Text);
        // Ein Feld ohne Eingabemethode (etwa für Kennwörter): die Methode wird deaktiviert.
        lauf.Auf(() => f.SetzeTexteingabe(new TexteingabeZustand(true, false, new Rect(5, 5, 1, 12))));
        X11Lauf.Warte(() => !methode.Aktiv);
    }

    [Fact]
    public void Zwischenablage_liest_wl_copy_und_gibt_wl_paste()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlAblage");
        X11Lauf.Rufe("sh", "-c", "wl-copy 'von draußen' >/dev/null 2>&1");
        X11Lauf.Warte(() => lauf.Auf(f.LeseText) == "von draußen");
        // Eine Auswahl setzen darf nur, wer eine frische Eingabeserie hat: ein Klick ins Fenster.
        var (x, y, _, _) = WaylandLauf.Inhalt(WaylandLauf.Knoten("WlAblage")!);
        using var zeiger = new WaylandZeiger();
        zeiger.Hinein(lauf, f, x + 10, y + 10);
        zeiger.Taste(0x110, true);
        zeiger.Taste(0x110, false);
        lauf.Bis(f, l => l.Any(e => e.Art == EingabeArt.Zeigerlosgelassen));
        Assert.True(lauf.Auf(() => f.SchreibeText("von drinnen ✓")));
        Assert.Equal("von drinnen ✓", X11Lauf.Rufe("wl-paste", "-n"));
        Assert.Equal("von drinnen ✓", lauf.Auf(f.LeseText));
    }

    [Fact]
    public void Zeiger_im_Bild_eigenes_Bild_beim_Betreten_Thema_und_verborgen()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlCursor");
        var (x, y, _, _) = WaylandLauf.Inhalt(WaylandLauf.Knoten("WlCursor")!);
        using var zeiger = new WaylandZeiger();
        byte[] Ausschnitt() => WaylandLauf.Bild(x + 44, y + 44, 32, 32, mitZeiger: true);
        bool NurFlaeche(byte[] b) => b.Chunk(3).All(p => p is [0x20, 0x60, 0xA0]);
        // Ein eigenes rotes 8×8-Bild mit dem Brennpunkt (2, 3), gesetzt, bevor der Zeiger kommt: das Betreten
        // zeigt es. Bei (60, 60) deckt es 58…65 × 57…64.
        var rot = new Cursor(new BitmapSource(8, 8, Enumerable.Repeat(0xFFFF0000u, 64).ToArray()), 2, 3);
        lauf.Auf(() => f.SetzeCursor(rot));
        zeiger.Hinein(lauf, f, x + 60, y + 60);
        X11Lauf.Warte(() => WaylandLauf.Pixel(x + 58, y + 57, true) == 0xFF0000);
        Assert.Equal(0xFF0000u, WaylandLauf.Pixel(x + 65, y + 64, true));
        Assert.Equal(0x2060A0u, WaylandLauf.Pixel(x + 66, y + 65, true));
        Assert.Equal(0x2060A0u, WaylandLauf.Pixel(x + 57, y + 56, true));
        // Bilder des Themas: Text und Pfeil sehen verschieden aus; verborgen bleibt nur die Fläche.
        lauf.Auf(() => f.SetzeCursor(new Cursor(CursorArt.Text)));
        X11Lauf.Warte(() => Ausschnitt() is var b && !NurFlaeche(b) && !b.Chunk(3).Any(p => p is [0xFF, 0, 0]));
        var text = Ausschnitt();
        lauf.Auf(() => f.SetzeCursor(Cursors.Arrow));
        X11Lauf.Warte(() => Ausschnitt() is var b && !NurFlaeche(b) && !b.SequenceEqual(text));
        lauf.Auf(() => f.SetzeCursor(new Cursor(CursorArt.Verborgen)));
        X11Lauf.Warte(() => NurFlaeche(Ausschnitt()));
    }

    [Fact]
    public void Beruehrung_kommt_als_Zeiger_der_Art_Beruehrung()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlFinger");
        // So rufen es die Rückrufe von wl_touch: down mit Fläche und Ort, motion und up nur mit der Kennung.
        lauf.Auf(() =>
        {
            var v = lauf.Verbindung;
            v.Beruehrung(EingabeArt.Zeigergedrueckt, f.Flaeche, 3, 10, 20);
            v.Beruehrung(EingabeArt.Zeigerbewegt, 0, 3, 15, 25);
            v.Beruehrung(EingabeArt.Zeigerlosgelassen, 0, 3, double.NaN, double.NaN);
            v.Beruehrung(EingabeArt.Zeigerbewegt, 0, 3, 50, 50);
            v.Beruehrung(EingabeArt.Zeigergedrueckt, f.Flaeche, 4, 1, 2);
            v.BeruehrungAbbruch();
        });
        var finger = lauf.Eingaben(f).Where(e => e.ZeigerArt == ZeigerArt.Beruehrung)
            .Select(e => (e.Art, e.ZeigerId, e.Lage, e.Gehalten)).ToList();
        uint drei = LinuxZeiger.TouchId(3), vier = LinuxZeiger.TouchId(4);
        Assert.Equal([
            (EingabeArt.Zeigergedrueckt, drei, new Point(10, 20), ZeigerTasten.Primaer),
            (EingabeArt.Zeigerbewegt, drei, new Point(15, 25), ZeigerTasten.Primaer),
            (EingabeArt.Zeigerlosgelassen, drei, new Point(15, 25), ZeigerTasten.Keine),
            (EingabeArt.Zeigerverloren, drei, new Point(15, 25), ZeigerTasten.Keine),
            (EingabeArt.Zeigergedrueckt, vier, new Point(1, 2), ZeigerTasten.Primaer),
            (EingabeArt.Beruehrungabgebrochen, vier, new Point(1, 2), ZeigerTasten.Keine)], finger);
    }
}

/// <summary>Ein virtueller Zeiger für sway (zwlr_virtual_pointer_v1); Lagen im Layout von 1024×768.</summary>
internal sealed class WaylandZeiger : IDisposable
{
    private readonly WaylandDraht _d = new();
    private readonly uint _zeiger;

    public WaylandZeiger()
    {
        var verwaltung = _d.Binde("zwlr_virtual_pointer_manager_v1", 1);
        _zeiger = _d.Neu();
        _d.Sende(verwaltung, 0, 0u, _zeiger);
    }

    /// <summary>Der Host holt sich den Zeiger erst, wenn der Sitz einen meldet: bewegen, bis das Fenster die Stelle sieht.</summary>
    public void Hinein(WaylandLauf lauf, IHostWindow f, int x, int y)
    {
        int schritt = 0;
        X11Lauf.Warte(() =>
        {
            Bewege(x + ++schritt % 2, y);
            Bewege(x, y);
            return lauf.Eingaben(f).Any(e => e.Art == EingabeArt.Zeigerbewegt);
        });
    }

    public void Bewege(int x, int y) => Rahmen(1, 0u, (uint)x, (uint)y, 1024u, 768u);

    /// <summary>Ein Knopf nach evdev (0x110 links, 0x111 rechts).</summary>
    public void Taste(uint knopf, bool gedrueckt) => Rahmen(2, 0u, knopf, gedrueckt ? 1u : 0u);

    /// <summary>Rasten am Rad (Achse 0 senkrecht, 1 waagrecht; positiv nach unten/rechts), je Raste 10 Einheiten.</summary>
    public void Rad(uint achse, int rasten)
    {
        _d.Sende(_zeiger, 5, 0u);
        _d.Sende(_zeiger, 7, 0u, achse, rasten * 10 * 256, rasten);
        Rahmen(4);
    }

    private void Rahmen(int opcode, params object[] argumente)
    {
        _d.Sende(_zeiger, opcode, argumente);
        if (opcode != 4) _d.Sende(_zeiger, 4);
        _d.Rundreise();
    }

    public void Dispose() => _d.Dispose();
}

/// <summary>Eine Eingabemethode für sway (zwp_input_method_v2): aktiv, solange das Textfeld des Fensters sie will.</summary>
internal sealed class WaylandMethode : IDisposable
{
    private readonly WaylandDraht _d = new();
    private readonly uint _methode;
    private uint _fertig;
    private bool _aktiv, _kommend;

    public WaylandMethode()
    {
        var sitz = _d.Binde("wl_seat", 1);
        var verwaltung = _d.Binde("zwp_input_method_manager_v2", 1);
        _methode = _d.Neu();
        _d.Sende(verwaltung, 0, sitz, _methode);
        // activate 0, deactivate 1, done 5: der Stand gilt mit done.
        _d.Ereignis = (id, op, _) =>
        {
            if (id != _methode) return;
            if (op is 0 or 1) _kommend = op == 0;
            if (op == 5) { _fertig++; _aktiv = _kommend; }
        };
    }

    public bool Aktiv { get { _d.Rundreise(); return _aktiv; } }

    public void Vorlaeufig(string text, int marke) { _d.Sende(_methode, 1, text, marke, marke); Bestaetige(); }

    public void Uebernimm(string text) { _d.Sende(_methode, 0, text); Bestaetige(); }

    private void Bestaetige() { _d.Sende(_methode, 3, _fertig); _d.Rundreise(); }

    public void Dispose() => _d.Dispose();
}
