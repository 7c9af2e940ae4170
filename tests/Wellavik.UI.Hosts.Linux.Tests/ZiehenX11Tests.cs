/*
 * Tests XDND drag and drop of the Linux host under X11 in both directions, plus the pure helpers
 * of Xdnd and Ziehformate. ZiehenXdndPeer runs an embedded python3-xlib script as the other side
 * and collects its stdout lines in a BlockingCollection. Zeile blocks until the next line starting
 * with a given word. In the "quelle" role the script sends Enter, Position, Leave and Drop to a
 * host window and answers its selection requests. In the "ziel" role it maps its own XdndAware
 * window, prints its screen centre, then prints the types, proposed action and data it received.
 * The theories check position packing and the mapping between action atoms and DragDropEffects.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Ziehen und Ablegen unter X11 (XDND) durch <see cref="LinuxHost"/>: die Gegenseite ist ein kleines Programm mit
/// python3-xlib, das als Quelle Nachrichten an ein Fenster des Hosts schickt oder als Ziel ein Fenster des Hosts annimmt.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class ZiehenX11Tests
{
    [Fact]
    public void Ein_fremdes_Programm_zieht_Text_und_Dateien_auf_ein_Fenster()
    {
        using var lauf = new X11Lauf();
        var ziel = new EingabeVerwaltung();
        var f = lauf.Oeffne("ZiehenX11 Ziel", 200, 120, f =>
        {
            ((IHostAblage)f).SetzeAblageziel(ziel);
            // Links nimmt das Fenster nichts an, rechts verschiebt es.
            f.Eingabe += e =>
            {
                // Window x below 100 refuses the drop; the right side accepts it as Move.
                if (e.Art == EingabeArt.Ablageziehen) ziel.AblageWirkung = e.Lage.X < 100 ? DragDropEffects.None : DragDropEffects.Move;
                if (e.Art == EingabeArt.Ablegen) ziel.AblageErgebnis = DragDropEffects.Move;
            };
        });
        // The script parses this id as hexadecimal.
        using var quelle = new ZiehenXdndPeer("quelle", X11Lauf.Id(f));
        // Erst links hinein und wieder hinaus (drei Typen in der Nachricht), dann rechts ablegen (vier in der XdndTypeList).
        Assert.Equal("status 0 None", quelle.Zeile("status"));
        // Second pass at x = 150 is accepted with Move, and the script then drops.
        Assert.Equal("status 1 XdndActionMove", quelle.Zeile("status"));
        Assert.Equal("fertig 1 XdndActionMove", quelle.Zeile("fertig"));

        // Enter, Leave, Enter and Drop in that order: one Ablageziehen per Position, one
        // Ablageverlassen for the Leave.
        var ablagen = lauf.Eingaben(f).Where(e => e.Art is EingabeArt.Ablageziehen or EingabeArt.Ablageverlassen or EingabeArt.Ablegen).ToList();
        Assert.Equal([EingabeArt.Ablageziehen, EingabeArt.Ablageverlassen, EingabeArt.Ablageziehen, EingabeArt.Ablegen],
            ablagen.Select(e => e.Art));
        // Root coordinates from the script come back as the window positions it started from, (20,
        // 30) and (150, 30).
        Assert.Equal(new Point(20, 30), ablagen[0].Lage);
        Assert.Equal(new Point(150, 30), ablagen[3].Lage);
        // The script proposed only Move, yet Copy is allowed too, matching Erlaubt, which adds
        // Copy to the proposed action.
        Assert.Equal(DragDropEffects.Copy | DragDropEffects.Move, ablagen[3].Erlaubt);
        // Every drag event except the Leave carries data fetched through the selection.
        foreach (var e in new[] { ablagen[0], ablagen[2], ablagen[3] })
        {
            // The address list stays percent-encoded with its CRLF ending. The plain text is the
            // script's answer for text/plain;charset=utf-8, found under the name text/plain.
            Assert.Equal("file:///tmp/z%C3%BC.txt\r\n", Encoding.UTF8.GetString(Ziehformate.Inhalt(e.Daten!, "text/uri-list")!));
            Assert.Equal("/tmp/zü.txt", Encoding.UTF8.GetString(Ziehformate.Inhalt(e.Daten!, "text/plain")!));
        }
    }

    [Fact]
    public void ZieheHinausAsync_endet_mit_der_Wirkung_des_fremden_Ziels()
    {
        using var lauf = new X11Lauf();
        var a = (X11Fenster)lauf.Oeffne("ZiehenX11 Quelle");
        // The "0" is ignored in the target role.
        using var ziel = new ZiehenXdndPeer("ziel", "0");
        // "bereit X Y": fields 1 and 2 are the root position of the peer window's centre.
        var lage = ziel.Zeile("bereit").Split(' ');
        // A held button in the host window is required before a drag can start from it.
        X11Lauf.Rufe("xdotool", "mousemove", "--window", X11Lauf.Id(a), "20", "20", "mousedown", "1");
        X11Lauf.Warte(() => lauf.Eingaben(a).Any(e => e.Art == EingabeArt.Zeigergedrueckt));

        var daten = new DataObject();
        daten.Setze("text/plain;charset=utf-8", "Grüße"u8.ToArray());
        // The drag starts on the window thread and returns a task that finishes only when the
        // target answers.
        var fahrt = lauf.Auf(() => { Assert.True(a.KannZiehenHinaus); return a.ZieheHinausAsync(daten, DragDropEffects.Copy | DragDropEffects.Move); });
        X11Lauf.Rufe("xdotool", "mousemove", lage[1], lage[2]);
        // Das Ziel hat Enter mit den Textnamen bekommen und eine Lage mit vorgeschlagenem Verschieben.
        Assert.Equal("typen text/plain;charset=utf-8 UTF8_STRING text/plain", ziel.Zeile("typen"));
        Assert.Equal("position XdndActionMove", ziel.Zeile("position"));
        // Before the button is released, the drag must still be running.
        Assert.False(fahrt.IsCompleted);
        X11Lauf.Rufe("xdotool", "mouseup", "1");
        // After the drop the peer converted the selection and received the UTF-8 text.
        Assert.Equal("daten Grüße", ziel.Zeile("daten"));
        Assert.True(fahrt.Wait(5000));
        Assert.Equal(DragDropEffects.Move, fahrt.Result);
        // Once the drag has finished, a new one may start.
        Assert.True(lauf.Auf(() => a.KannZiehenHinaus));
    }

    // Die Lage steckt in einem Wort: x oben, y unten, je 16 Bit.
    [Theory]
    [InlineData(300, 200)]
    [InlineData(0, 65535)]
    [InlineData(1023, 767)]
    public void Xdnd_Lage_kommt_so_an_wie_sie_gesendet_wurde(int x, int y)
    {
        // The second word is discarded. The third packs x above y, so (300, 200) becomes 300·65536
        // + 200 = 19661000.
        var (l0, _, l2, l3, l4) = Xdnd.Position(7, x, y, 9, 11);
        Assert.Equal(((nuint)7, x, y, (nuint)9, (nuint)11), Xdnd.LiesPosition(l0, l2, l3, l4));
        // Even with y = 65535 or x = 1023 the packed word stays non-negative.
        Assert.True(l2 >= 0);
    }

    // Verschieben vor Kopieren vor Verweisen; Fragen gilt als Kopieren; ältere Fassungen melden im Fertig keine Aktion.
    [Fact]
    public void Xdnd_Aktionen_und_Wirkungen()
    {
        // Named atoms Kopieren 10, Verschieben 11, Verweisen 12 and Fragen 13. The first nine are
        // unused here.
        var atome = new Xdnd.Atome(1, 2, 3, 4, 5, 6, 7, 8, 9, Kopieren: 10, Verschieben: 11, Verweisen: 12, Fragen: 13);
        // Move wins over Copy and Link, so atom 11 is chosen.
        Assert.Equal((nuint)11, Xdnd.Aktion(atome, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link));
        Assert.Equal((nuint)10, Xdnd.Aktion(atome, DragDropEffects.Copy | DragDropEffects.Link));
        // No effect maps to atom 0.
        Assert.Equal((nuint)0, Xdnd.Aktion(atome, DragDropEffects.None));
        // Fragen (13) reads as Copy; an unknown atom (99) reads as None.
        Assert.Equal(DragDropEffects.Copy, Xdnd.Wirkung(atome, 13));
        Assert.Equal(DragDropEffects.None, Xdnd.Wirkung(atome, 99));
        // Proposing Verweisen allows Link plus Copy.
        Assert.Equal(DragDropEffects.Copy | DragDropEffects.Link, Xdnd.Erlaubt(atome, 12));
        // With version 4 the finish counts as accepted and yields action 0. With version 5 the
        // flag 0 means refused and atom 11 is returned.
        Assert.Equal(((nuint)3, true, (nuint)0), Xdnd.LiesFertig(3, 0, 11, 4));
        Assert.Equal(((nuint)3, false, (nuint)11), Xdnd.LiesFertig(3, 0, 11, 5));
    }

    // Die Adressliste geht vor Text; Textnamen stehen füreinander ein, andere Typen nicht.
    [Fact]
    public void Ziehformate_waehlen_und_ersetzen_Textnamen()
    {
        // The address list wins over text, and image/png is never chosen.
        Assert.Equal("text/uri-list", Ziehformate.Bester(["image/png", "text/plain", "text/uri-list"]));
        Assert.Equal("UTF8_STRING", Ziehformate.Bester(["STRING", "UTF8_STRING", "text/plain"]));
        // STRING alone is not accepted, so null.
        Assert.Null(Ziehformate.Bester(["image/png", "STRING"]));
        var daten = Ziehformate.AusTypen(new() { ["UTF8_STRING"] = [0x41], ["image/png"] = [1] });
        // After the given types, the text is also offered under the two text/plain names.
        Assert.Equal(["UTF8_STRING", "image/png", "text/plain;charset=utf-8", "text/plain"], Ziehformate.Angeboten(daten));
        // Asking for text/plain returns the UTF8_STRING bytes.
        Assert.Equal([0x41], Ziehformate.Inhalt(daten, "text/plain"));
        Assert.Null(Ziehformate.Inhalt(daten, "image/jpeg"));
    }
}

/// <summary>Die Gegenseite mit python3-xlib: "quelle FENSTER" zieht auf das Fenster, "ziel 0" zeigt ein XDND-Ziel; Zeilen auf stdout.</summary>
internal sealed class ZiehenXdndPeer : IDisposable
{
    /// <summary>
    /// signal.alarm(20) ends the script after 20 s if the host never answers. Selection requests
    /// for the two known targets are served while the script waits for any message. Unknown targets
    /// get property 0 as a refusal.
    /// </summary>
    private const string Skript = """
        import sys, select, signal
        from Xlib import display, X, Xatom
        from Xlib.protocol import event
        signal.alarm(20)
        d = display.Display(); root = d.screen().root
        A = d.intern_atom
        def name(a): return d.get_atom_name(a) if a else "None"
        w = root.create_window(0, 0, 200, 150, 0, d.screen().root_depth, event_mask=X.StructureNotifyMask)
        def sende(an, typ, *l):
            an.send_event(event.ClientMessage(window=an, client_type=A(typ), data=(32, list(l) + [0] * (5 - len(l)))))
            d.flush()
        def naechstes():
            while not d.pending_events(): select.select([d], [], [], 1)
            return d.next_event()
        def warte(typ):
            while True:
                e = naechstes()
                if e.type == X.SelectionRequest:
                    wert = {"text/uri-list": "file:///tmp/z%C3%BC.txt\r\n", "text/plain;charset=utf-8": "/tmp/zü.txt"}.get(name(e.target))
                    prop = e.property if wert else 0
                    if wert: e.requestor.change_property(prop, e.target, 8, wert.encode())
                    e.requestor.send_event(event.SelectionNotify(time=e.time, requestor=e.requestor, selection=e.selection, target=e.target, property=prop))
                    d.flush()
                elif e.type == X.ClientMessage and e.client_type == A(typ): return e
                elif e.type == X.SelectionNotify and typ == "SelectionNotify": return e
        def zeile(*t): print(*t, flush=True)
        if sys.argv[1] == "quelle":
            ziel = d.create_resource_object("window", int(sys.argv[2], 16))
            w.set_selection_owner(A("XdndSelection"), X.CurrentTime)
            typen = [A("text/uri-list"), A("text/plain;charset=utf-8"), A("STRING"), A("image/png")]
            w.change_property(A("XdndTypeList"), Xatom.ATOM, 32, typen)
            for x, mehrere in ((20, 0), (150, 1)):
                lage = root.translate_coords(ziel, x, 30)
                sende(ziel, "XdndEnter", w.id, 5 << 24 | mehrere, *typen[:3])
                sende(ziel, "XdndPosition", w.id, 0, lage.x << 16 | lage.y, X.CurrentTime, A("XdndActionMove"))
                s = warte("XdndStatus").data[1]
                zeile("status", s[1] & 1, name(s[4]))
                if not mehrere: sende(ziel, "XdndLeave", w.id)
            sende(ziel, "XdndDrop", w.id, 0, X.CurrentTime)
            f = warte("XdndFinished").data[1]
            zeile("fertig", f[1], name(f[2]))
        else:
            w.change_property(A("XdndAware"), Xatom.ATOM, 32, [5])
            w.map()
            while naechstes().type != X.MapNotify: pass
            lage = root.translate_coords(w, 100, 75)
            zeile("bereit", lage.x, lage.y)
            e = warte("XdndEnter")
            zeile("typen", *[name(t) for t in e.data[1][2:] if t])
            p = warte("XdndPosition").data[1]
            zeile("position", name(p[4]))
            sende(d.create_resource_object("window", p[0]), "XdndStatus", w.id, 1, 0, 0, A("XdndActionMove"))
            q = warte("XdndDrop").data[1][0]
            w.convert_selection(A("XdndSelection"), A("text/plain;charset=utf-8"), A("ZIEL"), X.CurrentTime)
            d.flush()
            warte("SelectionNotify")
            zeile("daten", bytes(w.get_full_property(A("ZIEL"), X.AnyPropertyType).value).decode())
            sende(d.create_resource_object("window", q), "XdndFinished", w.id, 1, A("XdndActionMove"))
        """;

    private readonly Process _p;
    /// <summary>
    /// Filled from the process's output threads and drained by Zeile on the test thread.
    /// </summary>
    private readonly BlockingCollection<string> _zeilen = new();

    public ZiehenXdndPeer(string rolle, string fenster)
    {
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes the multi-line script as one argument without shell quoting.
        foreach (var a in new[] { "-c", Skript, rolle, fenster }) start.ArgumentList.Add(a);
        _p = Process.Start(start)!;
        _p.OutputDataReceived += (_, z) => { if (z.Data != null) _zeilen.Add(z.Data); };
        // stderr lines are marked so Zeile also returns them, making a Python error show up in the
        // failing assert.
        _p.ErrorDataReceived += (_, z) => { if (z.Data != null) _zeilen.Add("stderr: " + z.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    /// <summary>Die nächste Zeile, die mit dem Wort beginnt (höchstens 5 s).</summary>
    public string Zeile(string wort)
    {
        // Each wait lasts up to 5 s. Lines with another leading word are dropped for good.
        while (_zeilen.TryTake(out var z, 5000))
            if (z.StartsWith(wort + " ", StringComparison.Ordinal) || z.StartsWith("stderr", StringComparison.Ordinal)) return z;
        throw new TimeoutException("Keine Zeile " + wort);
    }

    public void Dispose()
    {
        // Kills the script if it is still running, for example after a failed assert.
        if (!_p.HasExited) _p.Kill();
        _p.Dispose();
    }
}
