/*
 * Drives a real X11 window's accessibility tree from Python AT-SPI clients (pyatspi) and checks
 * what they read, trigger and hear. Programm builds the whole tree from its fields each time the
 * tree asks for it. It handles actions by changing those fields and announcing the change through
 * the same Barrierebaum. Fahre switches the a11y status on, starts the host, shows the window,
 * attaches the tree and launches one script prefixed with Vorspann; when the script exits, the
 * window is disposed on the dispatcher so Starte can return. The script's printed name=wert lines
 * become a dictionary that each test compares against exact strings.
 */
using System.Diagnostics;
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Linux.Barriere;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Der Barrierebaum eines X11-Fensters über AT-SPI: at-spi2-core (Bus und Registry, vom Sitzungsbus
/// gestartet) und pyatspi als Hilfsmittel, der Host über <see cref="LinuxHost.Starte"/>.</summary>
public class AtspiTests
{
    /// <summary>Das Programm: ein Fenster mit Knopf, Textfeld, Kontrollkästchen, Schieber, Liste und Tabelle,
    /// dessen Baum aus seinem Zustand gebaut wird und das die Aktionen der Hilfsmittel ausführt.</summary>
    private sealed class Programm
    {
        /// <summary>
        /// Mutable state that Baue reads on every rebuild; a change becomes visible to clients only
        /// after it is announced with Baum.Aktualisiere.
        /// </summary>
        public string Knopf = "OK", Text = "Hallo Welt";
        /// <summary>
        /// The start state puts the caret at 5 with a selection starting at 0 of length 5, which is
        /// "Hallo" in "Hallo Welt". Fokus holds the id of the focused node, so 2 is the button.
        /// Eintrag 61 is the selected list item "Grün".
        /// </summary>
        public int Caret = 5, AuswahlAnfang, AuswahlLaenge = 5, Fokus = 2, Eintrag = 61;
        public double Lautstaerke = 40;
        public bool Angekreuzt = true, Blau;
        /// <summary>
        /// Every call to Fuehre is recorded here in order, including refused ones, so a test can
        /// check the last two entries.
        /// </summary>
        public readonly List<(int, BarriereAktion)> Aktionen = new();
        public readonly Barrierebaum Baum;

        /// <summary>
        /// The tree pulls its state from Baue and routes client actions to Fuehre; this object owns
        /// the tree for the whole test.
        /// </summary>
        public Programm() => Baum = new Barrierebaum(Baue) { Ausfuehren = Fuehre };

        /// <summary>
        /// Rebuilds the complete node list from the current fields, with fixed ids, so the result
        /// depends only on the field values at call time.
        /// </summary>
        private BarriereStand Baue()
        {
            // Enabled plus focusable is given to the window and its direct children and to the
            // list items; column headers, rows and cells get no such state.
            const AutomationZustand An = AutomationZustand.Aktiviert | AutomationZustand.Fokussierbar;
            // Rectangles are relative to the window, with a default size of 80 by 20. The test
            // adds the window origin from xwininfo to compare them with desktop coordinates.
            static Rect R(double x, double y, double b = 80, double h = 20) => new(x, y, b, h);
            // Cells belong to table 8 through GitterId, and their position follows from row and
            // column. For example, cell 821 (row 0, column 1) gets x = 200 + 40 = 240, y = 120 and
            // width 40.
            BarriereKnoten Zelle(int id, int eltern, string name, int zeile, int spalte) => new()
            {
                Id = id, ElternId = eltern, Rolle = AutomationRolle.Tabellenzelle, Name = name, Muster = AutomationMuster.Tabellenzelle,
                GitterId = 8, Zeile = zeile, Spalte = spalte, Rechteck = R(200 + 40 * spalte, 120 + 20 * zeile, 40),
            };
            // All list items hang under list 6 and stack 20 apart: id 60 gets y = 120 and id 61
            // gets y = 140. Only the item whose id equals the Eintrag field gets the Gewaehlt
            // state, matching the list's Gewaehlt entry.
            BarriereKnoten Eintrag(int id, string name) => new()
            {
                Id = id, ElternId = 6, Rolle = AutomationRolle.Listeneintrag, Name = name, Muster = AutomationMuster.Auswahleintrag,
                Zustand = this.Eintrag == id ? An | AutomationZustand.Gewaehlt : An, Rechteck = R(10, 120 + 20 * (id - 60)),
            };
            // Parent and child links are given twice, as ElternId on the child and as Kinder on
            // the parent. The window lists six direct children, which is the childCount of 6 the
            // reader test expects. The table's children are the two headers and the two rows, and
            // the cells hang under the rows.
            var knoten = new List<BarriereKnoten>
            {
                new() { Id = 1, Rolle = AutomationRolle.Fenster, Name = "Barriere-Test", Zustand = An, Rechteck = R(0, 0, 400, 300),
                        Kinder = [2, 3, 4, 5, 6, 8] },
                new() { Id = 2, ElternId = 1, Rolle = AutomationRolle.Knopf, Name = Knopf, Zustand = An, Rechteck = R(10, 10),
                        Muster = AutomationMuster.Aufruf },
                new() { Id = 3, ElternId = 1, Rolle = AutomationRolle.Textfeld, Name = "Eingabe", Zustand = An, Rechteck = R(100, 10),
                        Muster = AutomationMuster.Text | AutomationMuster.Wert, Wert = Text,
                        Text = new() { Caret = Caret, AuswahlAnfang = AuswahlAnfang, AuswahlLaenge = AuswahlLaenge } },
                new() { Id = 4, ElternId = 1, Rolle = AutomationRolle.Kontrollkaestchen, Name = "Merken", Zustand = An, Rechteck = R(10, 40),
                        Muster = AutomationMuster.Umschaltung, Umschaltzustand = Angekreuzt ? ToggleState.Ein : ToggleState.Aus },
                new() { Id = 5, ElternId = 1, Rolle = AutomationRolle.Schieber, Name = "Lautstärke", Zustand = An, Rechteck = R(100, 40),
                        Muster = AutomationMuster.Bereich, Bereich = new() { Minimum = 0, Maximum = 100, KleinerSchritt = 1, Wert = Lautstaerke } },
                new() { Id = 6, ElternId = 1, Rolle = AutomationRolle.Liste, Name = "Farben", Zustand = An, Rechteck = R(10, 100, 80, 80),
                        Muster = AutomationMuster.Auswahl, Kinder = Blau ? [60, 61, 62] : [60, 61], Gewaehlt = [this.Eintrag] },
                Eintrag(60, "Rot"), Eintrag(61, "Grün"),
                new() { Id = 8, ElternId = 1, Rolle = AutomationRolle.Tabelle, Name = "Werte", Zustand = An, Rechteck = R(200, 100, 80, 60),
                        Muster = AutomationMuster.Tabelle, ZeilenAnzahl = 2, SpaltenAnzahl = 2, Kinder = [80, 81, 82, 83], Gewaehlt = [83] },
                new() { Id = 80, ElternId = 8, Rolle = AutomationRolle.Spaltenkopf, Name = "Name", Rechteck = R(200, 100, 40), PositionImSatz = 1 },
                new() { Id = 81, ElternId = 8, Rolle = AutomationRolle.Spaltenkopf, Name = "Wert", Rechteck = R(240, 100, 40), PositionImSatz = 2 },
                new() { Id = 82, ElternId = 8, Rolle = AutomationRolle.Zeile, Rechteck = R(200, 120), PositionImSatz = 1, Kinder = [820, 821] },
                new() { Id = 83, ElternId = 8, Rolle = AutomationRolle.Zeile, Rechteck = R(200, 140), PositionImSatz = 2, Kinder = [830, 831],
                        Zustand = AutomationZustand.Gewaehlt },
                Zelle(820, 82, "a", 0, 0), Zelle(821, 82, "1", 0, 1), Zelle(830, 83, "b", 1, 0), Zelle(831, 83, "2", 1, 1),
            };
            // The third item exists only after the button press sets Blau, in step with the list's
            // Kinder becoming [60, 61, 62].
            if (Blau) knoten.Add(Eintrag(62, "Blau"));
            // The Fokus field picks the focused node; it starts at 2, so the button reports
            // "focused" until the press moves focus to the text field (3).
            return new BarriereStand(knoten, Fokus);
        }

        /// <summary>
        /// Returns true for a handled action and false for a refused one. For text selection, a1 is
        /// the start and a2 the length. For SetzeWert the new text comes in text, and for
        /// SetzeZahlenwert in wert.
        /// </summary>
        private bool Fuehre(int id, BarriereAktion aktion, int a1, int a2, string? text, double wert)
        {
            // Recording happens before the switch, so an action that falls through to false, such
            // as toggling the checkbox, is still in the list.
            Aktionen.Add((id, aktion));
            switch ((id, aktion))
            {
                // All fields change first, then one Aktualisiere call carries every event. The
                // event test expects them to arrive in this order: name, checked, focused, focus,
                // text insert, children add.
                case (2, BarriereAktion.Aufrufen):
                    // Der Knopf ändert Name, Kästchen, Fokus, Text und fügt der Liste ein Kind an.
                    (Knopf, Angekreuzt, Fokus, Text, Blau) = ("Fertig", false, 3, "Neu", true);
                    Baum.Aktualisiere(
                        new BarriereEreignis { Id = 2, Art = BarriereEreignisArt.Eigenschaften, Eigenschaften = BarriereEigenschaft.Name },
                        new BarriereEreignis { Id = 4, Art = BarriereEreignisArt.Eigenschaften, Eigenschaften = BarriereEigenschaft.Umschaltzustand },
                        new BarriereEreignis { Id = 3, Art = BarriereEreignisArt.FokusGeaendert },
                        new BarriereEreignis { Id = 3, Art = BarriereEreignisArt.Eigenschaften, Eigenschaften = BarriereEigenschaft.Inhalt },
                        new BarriereEreignis { Id = 6, Art = BarriereEreignisArt.StrukturGeaendert });
                    return true;
                // A length of 0 collapses the selection to a caret at a1; any other length puts
                // the caret at the end of the span. Tracing setSelection(0, 6, 10) with a1 = 6 and
                // a2 = 4 gives caret 10 and selection (6, 10). setCaretOffset(2) then ends with
                // caret 2 and no selections, as the test reads back.
                case (3, BarriereAktion.SetzeTextAuswahl):
                    (Caret, AuswahlAnfang, AuswahlLaenge) = a2 == 0 ? (a1, a1, 0) : (a1 + a2, a1, a2);
                    return Melde(3, BarriereEigenschaft.Einfuegemarke | BarriereEigenschaft.Auswahl);
                case (3, BarriereAktion.SetzeWert):
                    // The tree is told only that the content changed; the new string is read back
                    // from Text by the next Baue.
                    Text = text!;
                    return Melde(3, BarriereEigenschaft.Inhalt);
                case (5, BarriereAktion.SetzeZahlenwert):
                    Lautstaerke = wert;
                    return Melde(5, BarriereEigenschaft.Wert);
                // Both items set the single Eintrag field, and the change is reported on the list
                // (6), not on the item, because the list's Gewaehlt holds the selection.
                case (60 or 61, BarriereAktion.Auswaehlen):
                    Eintrag = id;
                    return Melde(6, BarriereEigenschaft.Auswahl);
            }
            // Every other pair is refused, including Umschalten on checkbox 4, which the client
            // then sees as doAction returning False.
            return false;
        }

        /// <summary>
        /// Announces a property change on one node and reports the action as handled.
        /// </summary>
        private bool Melde(int id, BarriereEigenschaft was)
        {
            Baum.Aktualisiere(new BarriereEreignis { Id = id, Art = BarriereEreignisArt.Eigenschaften, Eigenschaften = was });
            return true;
        }
    }

    /// <summary>Schaltet <c>org.a11y.Status.IsEnabled</c> am Sitzungsbus (startet dabei at-spi-bus-launcher).</summary>
    private static void Barrierefreiheit(bool an)
    {
        // Sets the IsEnabled property of org.a11y.Status on the a11y bus object through the gdbus
        // tool; the value is given in GVariant text form.
        var (code, ausgabe) = HostLauf.Programm("gdbus", "call", "--session", "-d", "org.a11y.Bus", "-o", "/org/a11y/bus", "-m",
            "org.freedesktop.DBus.Properties.Set", "org.a11y.Status", "IsEnabled", an ? "<true>" : "<false>");
        // The tool's output goes into the failure message, so a missing session bus or launcher
        // shows up in the test result.
        Assert.True(code == 0, "gdbus IsEnabled: " + ausgabe);
    }

    /// <summary>Vorspann der Hilfsmittel: warten, das Fenster unseres Prozesses suchen, Kinder nach Namen.</summary>
    private const string Vorspann = """
        import signal, sys, time, pyatspi
        from gi.repository import Gio, GLib
        signal.alarm(40)
        pid = int(sys.argv[1])
        def warte(f, s=20):
            ende = time.time() + s
            while True:
                try:
                    r = f()
                    if r: return r
                except Exception:
                    if time.time() > ende: raise
                if time.time() > ende: sys.exit('zu lange gewartet')
                time.sleep(0.05)
        def apps():
            d = pyatspi.Registry.getDesktop(0)
            return [a for a in (d.getChildAtIndex(i) for i in range(d.childCount)) if a is not None and a.get_process_id() == pid]
        def fenster():
            return next(w for a in apps() for w in a if w.name == 'Barriere-Test')
        def kind(k, name):
            return next(c for c in k if c.name == name)
        def zeige(name, wert): print(f'{name}={wert}', flush=True)

        """;

    /// <summary>Startet den Host mit dem Fenster des Programms und das Hilfsmittel; die Schleife läuft, bis es
    /// fertig ist. Gibt dessen Zeilen <c>name=wert</c> zurück. Ein zweites Fenster ohne Baum hält die Schleife, wenn das erste zugeht.</summary>
    private static Dictionary<string, string> Fahre(Programm programm, string skript, bool zweites = false)
    {
        // Both are assigned inside the Starte callback and read after Starte has returned, once
        // the script has exited.
        Process? klient = null;
        Task<string>? ausgabe = null, fehler = null;
        // Accessibility is switched on before the host starts and switched off again in finally,
        // even if the host or the script fails.
        Barrierefreiheit(true);
        try
        {
            // The host is disposed when this try block ends, before the script's output is parsed.
            using var host = new LinuxHost();
            host.Starte(() =>
            {
                var fenster = host.ErzeugeFenster(new FensterOptionen("Barriere-Test", 400, 300));
                fenster.Zeige();
                ((IHostBarriere)fenster).SetzeBarriere(programm.Baum);
                var weiteres = zweites ? host.ErzeugeFenster(new FensterOptionen("Ohne Baum", 100, 100)) : null;
                // The dispatcher is captured here because Process.Exited is raised on a
                // thread-pool thread; Post hands the disposal back to the loop's own thread.
                var dispatcher = Dispatcher.Aktuell!;
                // The script gets this process's id as its first argument, and apps() in Vorspann
                // uses it to find only this test's application in the registry.
                klient = new Process { StartInfo = new("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true,
                    ArgumentList = { "-c", Vorspann + skript, Environment.ProcessId.ToString() } }, EnableRaisingEvents = true };
                // Disposing the windows when the script ends is what lets the loop and Starte
                // finish; without it the test would hang.
                klient.Exited += (_, _) => dispatcher.Post(DispatcherPrioritaet.Level1, () =>
                {
                    ((IDisposable)fenster).Dispose();
                    (weiteres as IDisposable)?.Dispose();
                });
                klient.Start();
                // Both streams are drained asynchronously from the start, so a script that writes
                // a lot cannot block on a full pipe.
                ausgabe = klient.StandardOutput.ReadToEndAsync();
                fehler = klient.StandardError.ReadToEndAsync();
            });
        }
        finally { Barrierefreiheit(false); }
        // Result waits until the script closes its output; empty lines are dropped.
        var zeilen = ausgabe!.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Only a zero exit code counts as success; otherwise the printed lines and stderr, which
        // carries Python tracebacks and sys.exit messages, form the failure message.
        Assert.True(klient!.ExitCode == 0, $"{string.Join('\n', zeilen)}\n{fehler!.Result}");
        // Each line is split at its first '=' only, so a value may contain '='. Repeated names are
        // joined with ';' in print order; for example, the six 'kind' lines become one string, as
        // the assertions expect.
        return zeilen.Select(z => z.Split('=', 2)).GroupBy(t => t[0]).ToDictionary(g => g.Key, g => string.Join(";", g.Select(t => t[1])));
    }

    [Fact]
    public void Atspi_EingeschaltetMeldetSichDasProgrammAn_AusgeschaltetAb()
    {
        // The script toggles IsEnabled itself through Gio while the program keeps running. It
        // checks that the application leaves the registry when the status is off and comes back
        // with its window when it is on again.
        var a = Fahre(new Programm(), """
            def status(an): Gio.bus_get_sync(Gio.BusType.SESSION).call_sync('org.a11y.Bus', '/org/a11y/bus',
                'org.freedesktop.DBus.Properties', 'Set', GLib.Variant('(ssv)', ('org.a11y.Status', 'IsEnabled', GLib.Variant('b', an))),
                None, 0, -1, None)
            zeige('angemeldet', warte(lambda: len(apps())))
            zeige('fenster', fenster().name)
            status(False)
            zeige('abgemeldet', warte(lambda: len(apps()) == 0))
            status(True)
            zeige('wieder', warte(fenster).name)
            """);
        // warte returns the first truthy value, here the count of applications with this process
        // id, so exactly one registered app is expected.
        Assert.Equal("1", a["angemeldet"]);
        Assert.Equal("Barriere-Test", a["fenster"]);
        // Prints the result of the comparison, so "True" means the application has left the
        // desktop's children.
        Assert.Equal("True", a["abgemeldet"]);
        Assert.Equal("Barriere-Test", a["wieder"]);
    }

    [Fact]
    public void Atspi_EinHilfsmittelLiestDenBaum()
    {
        // Reads roles, sorted state names, parent links and indexes, and compares two extents with
        // the window's on-screen origin from xwininfo.
        var a = Fahre(new Programm(), """
            import subprocess
            w = warte(fenster)
            def art(k): return ','.join(sorted(s.value_nick for s in k.getState().getStates()))
            def lage(k): return tuple(k.queryComponent().getExtents(pyatspi.DESKTOP_COORDS))
            zeige('wurzel', f'{w.getRoleName()}|{w.childCount}|{w.getIndexInParent()}|{w.parent.getRoleName()}')
            for k in w: zeige('kind', f'{k.getRoleName()}|{k.name}|{art(k)}')
            liste = kind(w, 'Farben')
            for k in liste: zeige('eintrag', f'{k.getRoleName()}|{k.name}|{art(k)}|{k.parent.name}|{k.getIndexInParent()}')
            zeile = kind(kind(w, 'Werte'), '')
            zeige('zeile', ','.join(f'{k.getRoleName()}:{k.name}' for k in zeile))
            info = subprocess.run(['xwininfo', '-name', 'Barriere-Test'], capture_output=True, text=True).stdout
            x, y = (int(z.split(':')[1]) for z in info.splitlines() if 'Absolute upper-left' in z)
            zeige('knopf', lage(kind(w, 'OK')) == (x + 10, y + 10, 80, 20))
            zeige('liste', lage(liste) == (x + 10, y + 100, 80, 80))
            """);
        // The window is reported as a frame with six children, sitting at index 0 under its
        // application.
        Assert.Equal("frame|6|0|application", a["wurzel"]);
        // Only the button carries "focused" because Fokus starts at 2, and the checkbox is
        // "checked" because Angekreuzt starts true.
        Assert.Equal(string.Join(";",
            "push button|OK|enabled,focusable,focused,sensitive,showing,visible",
            "entry|Eingabe|editable,enabled,focusable,sensitive,showing,single-line,visible",
            "check box|Merken|checkable,checked,enabled,focusable,sensitive,showing,visible",
            "slider|Lautstärke|enabled,focusable,sensitive,showing,visible",
            "list|Farben|enabled,focusable,sensitive,showing,visible",
            "table|Werte|enabled,focusable,sensitive,showing,visible"), a["kind"]);
        // Only "Grün" is selected because Eintrag starts at 61; both items report the list as
        // parent, at indexes 0 and 1.
        Assert.Equal("list item|Rot|enabled,focusable,selectable,sensitive,showing,visible|Farben|0;" +
            "list item|Grün|enabled,focusable,selectable,selected,sensitive,showing,visible|Farben|1", a["eintrag"]);
        // The first child of the table with an empty name is row 82, since both headers are named;
        // its cells are "a" and "1".
        Assert.Equal("table cell:a,table cell:1", a["zeile"]);
        // The button's window-relative rectangle (10, 10, 80, 20) must appear shifted by exactly
        // the window's origin.
        Assert.Equal("True", a["knopf"]);
        Assert.Equal("True", a["liste"]);
    }

    [Fact]
    public void Atspi_DieSchnittstellenBedienenDasProgramm()
    {
        var programm = new Programm();
        // Each write made through an AT-SPI interface reaches Fuehre, and the value read back
        // comes from the rebuilt tree.
        var a = Fahre(programm, """
            w = warte(fenster)
            t = kind(w, 'Eingabe').queryText()
            zeige('text', f'{t.getText(0, -1)}|{t.caretOffset}|{t.getSelection(0)}|{t.characterCount}')
            t.setSelection(0, 6, 10)
            zeige('auswahl', t.getSelection(0))
            t.setCaretOffset(2)
            zeige('caret', f'{t.caretOffset}|{t.getNSelections()}')
            kind(w, 'Eingabe').queryEditableText().setTextContents('Neuer Text')
            zeige('neu', t.getText(0, -1))
            v = kind(w, 'Lautstärke').queryValue()
            zeige('wert', f'{v.minimumValue}|{v.maximumValue}|{v.minimumIncrement}|{v.currentValue}')
            v.currentValue = 70
            zeige('wert2', v.currentValue)
            s = kind(w, 'Farben').querySelection()
            zeige('gewaehlt', f'{s.nSelectedChildren}|{s.getSelectedChild(0).name}|{s.isChildSelected(1)}')
            zeige('waehle', s.selectChild(0))
            zeige('gewaehlt2', f'{s.getSelectedChild(0).name}|{s.isChildSelected(1)}')
            tb = kind(w, 'Werte').queryTable()
            zeige('tabelle', f'{tb.nRows}|{tb.nColumns}|{tb.getAccessibleAt(1, 0).name}|{tb.getColumnHeader(1).name}|{tb.getColumnDescription(0)}')
            zeige('zeilen', f'{list(tb.getSelectedRows())}|{tb.isRowSelected(1)}|{tb.isRowSelected(0)}')
            z = tb.getAccessibleAt(1, 1).queryTableCell()
            zeige('zelle', f'{tuple(z.position)}|{tuple(z.getRowColumnSpan())}|{[k.name for k in z.columnHeaderCells]}|{z.table.name}')
            a = kind(w, 'OK').queryAction()
            zeige('aktion', f'{a.nActions}|{a.getName(0)}|{a.doAction(0)}|{kind(w, "Merken").queryAction().doAction(0)}')
            """);
        // characterCount 10 is the length of "Hallo Welt", and the selection (0, 5) comes from
        // AuswahlAnfang 0 plus AuswahlLaenge 5.
        Assert.Equal("Hallo Welt|5|(0, 5)|10", a["text"]);
        Assert.Equal("(6, 10)", a["auswahl"]);
        Assert.Equal("2|0", a["caret"]);
        Assert.Equal("Neuer Text", a["neu"]);
        // Minimum, maximum, step and value come straight from the slider's Bereich.
        Assert.Equal("0.0|100.0|1.0|40.0", a["wert"]);
        Assert.Equal("70.0", a["wert2"]);
        // One selected child, "Grün", which is index 1 of the list.
        Assert.Equal("1|Grün|True", a["gewaehlt"]);
        Assert.Equal("True", a["waehle"]);
        // After Auswaehlen on item 60, the single Eintrag field moves the selection to "Rot", and
        // "Grün" is no longer selected.
        Assert.Equal("Rot|False", a["gewaehlt2"]);
        // getAccessibleAt(1, 0) finds cell 830, "b". Column 1's header is "Wert", and column 0's
        // description is its header's name, "Name".
        Assert.Equal("2|2|b|Wert|Name", a["tabelle"]);
        // Row 83 is the table's only selected entry, which is row index 1.
        Assert.Equal("[1]|True|False", a["zeilen"]);
        // Cell 831 sits at row 1, column 1, spans one row and one column, has header "Wert" and
        // belongs to table "Werte".
        Assert.Equal("(1, 1, 1)|(1, 1, 1, 1)|['Wert']|Werte", a["zelle"]);
        // Der Knopf wird ausgelöst; das Kästchen lehnt das Umschalten ab (das Programm kennt es nicht).
        Assert.Equal("1|click|True|False", a["aktion"]);
        // The last two recorded actions are the button press and the refused checkbox toggle; the
        // text, value and selection actions come before them.
        Assert.Equal((2, BarriereAktion.Aufrufen), programm.Aktionen[^2]);
        Assert.Equal((4, BarriereAktion.Umschalten), programm.Aktionen[^1]);
    }

    [Fact]
    public void Atspi_AenderungenDesProgrammsGehenAlsEreignisseHinaus()
    {
        // Listens for six event types, presses the button from an idle callback and stops either
        // when every type has arrived or after 20 seconds.
        var a = Fahre(new Programm(), """
            w = warte(fenster)
            arten = {'object:property-change:accessible-name', 'object:state-changed:checked', 'object:state-changed:focused',
                     'focus:', 'object:text-changed:insert', 'object:children-changed:add'}
            def rein(e):
                zeige('ereignis', f'{e.type}|{e.source.name}|{e.detail1}|{e.any_data if isinstance(e.any_data, str) else ""}')
                arten.discard(e.type)
                if not arten: pyatspi.Registry.stop()
            pyatspi.Registry.registerEventListener(rein, *arten)
            GLib.idle_add(lambda: kind(w, 'OK').queryAction().doAction(0) and False)
            GLib.timeout_add_seconds(20, pyatspi.Registry.stop)
            pyatspi.Registry.start()
            zeige('fehlt', sorted(arten))
            zeige('liste', [k.name for k in kind(w, 'Farben')])
            """);
        // An empty list of remaining types proves every expected event arrived before the timeout.
        Assert.Equal("[]", a["fehlt"]);
        // Each line comes from one BarriereEreignis in the button's handler: the name change
        // carries "Fertig", the text insert carries "Neu" and the children change is reported on
        // "Farben".
        Assert.Equal(string.Join(";",
            "object:property-change:accessible-name|Fertig|0|Fertig",
            "object:state-changed:checked|Merken|0|",
            "object:state-changed:focused|Eingabe|1|",
            "focus:|Eingabe|0|",
            "object:text-changed:insert|Eingabe|0|Neu",
            "object:children-changed:add|Farben|-1|"), a["ereignis"]);
        // Reading the list again after the structure change shows the appended "Blau" item.
        Assert.Equal("['Rot', 'Grün', 'Blau']", a["liste"]);
    }

    [Fact]
    public void Atspi_EinGeschlossenesFensterVerlaesstDenBaum()
    {
        // Closes the tree's window through the window manager; the second window keeps the loop
        // and the registered application alive, so only its window count can fall.
        var a = Fahre(new Programm(), """
            import subprocess
            zeige('vorher', warte(fenster).name)
            subprocess.run(['wmctrl', '-c', 'Barriere-Test'])
            zeige('danach', warte(lambda: apps()[0].childCount == 0))
            """, zweites: true);
        Assert.Equal("Barriere-Test", a["vorher"]);
        // The application stays registered while its child count drops to zero.
        Assert.Equal("True", a["danach"]);
    }

    /// <summary>
    /// Each case takes away what the bridge needs: NO_AT_BRIDGE set to 1, or no session bus address
    /// at all.
    /// </summary>
    [Theory]
    [InlineData("NO_AT_BRIDGE", "1")]
    [InlineData("DBUS_SESSION_BUS_ADDRESS", null)]
    public void Atspi_OhneBrueckeOderSitzungsbusLaeuftDasProgrammOhneDienst(string name, string? wert)
    {
        Barrierefreiheit(true);
        try
        {
            // Applies the case's variable for the rest of the scope; a null value stands for an
            // absent variable.
            using var _ = new SchleifeUmgebung((name, wert));
            var programm = new Programm();
            AtspiDienst? dienst = null;
            using var host = new LinuxHost();
            host.Starte(() =>
            {
                var fenster = host.ErzeugeFenster(new FensterOptionen("Barriere-Test", 400, 300));
                fenster.Zeige();
                ((IHostBarriere)fenster).SetzeBarriere(programm.Baum);
                // Read inside the loop, right after the tree is attached, when a working bridge
                // would already exist.
                dienst = AtspiDienst.Aktuell;
                // Posting the disposal ends the loop right after start-up, so the test does not
                // wait for any client.
                Dispatcher.Aktuell!.Post(DispatcherPrioritaet.Level1, ((IDisposable)fenster).Dispose);
            });
            // No AtspiDienst may come into being, and the program must still run and close without
            // one.
            Assert.Null(dienst);
        }
        finally { Barrierefreiheit(false); }
    }

    [Fact]
    public void Atspi_FremdeSchnittstellenUndFalscheAufrufeLassenDieVerbindungStehen()
    {
        // Sends raw D-Bus calls on the a11y bus to the application's objects, bypassing pyatspi.
        // Remote errors are reduced to the last segment of their name.
        var a = Fahre(new Programm(), """
            w = warte(fenster)
            adresse = Gio.bus_get_sync(Gio.BusType.SESSION).call_sync('org.a11y.Bus', '/org/a11y/bus', 'org.a11y.Bus', 'GetAddress',
                None, None, 0, -1, None)[0]
            bus = Gio.DBusConnection.new_for_address_sync(adresse,
                Gio.DBusConnectionFlags.AUTHENTICATION_CLIENT | Gio.DBusConnectionFlags.MESSAGE_BUS_CONNECTION, None, None)
            def rufe(k, schnittstelle, methode, sig, *werte):
                try: return bus.call_sync(w.app.bus_name, k.path, schnittstelle, methode,
                                          GLib.Variant(f'({sig})', werte), None, 0, 5000, None).unpack()
                except GLib.Error as e: return Gio.DBusError.get_remote_error(e).split('.')[-1]
            knopf, tabelle = kind(w, 'OK'), kind(w, 'Werte')
            for k, s in ((knopf, 'Table'), (knopf, 'TableCell'), (tabelle, 'Table')):
                zeige('alle', sorted(rufe(k, 'org.freedesktop.DBus.Properties', 'GetAll', 's', 'org.a11y.atspi.' + s)[0]))
            zeige('falsch', rufe(knopf, 'org.a11y.atspi.Accessible', 'GetChildAtIndex', 's', 'x'))
            zeige('unbekannt', rufe(knopf, 'org.a11y.atspi.Table', 'GetRowHeader', 'i', 0))
            zeige('danach', knopf.name)
            """);
        // The button answers GetAll for Table and TableCell with empty sets; only the table lists
        // its six Table properties.
        Assert.Equal("[];[];['Caption', 'NColumns', 'NRows', 'NSelectedColumns', 'NSelectedRows', 'Summary']", a["alle"]);
        // GetChildAtIndex called with a string instead of an int32 is rejected as InvalidArgs.
        Assert.Equal("InvalidArgs", a["falsch"]);
        // GetRowHeader is not served and is answered as UnknownMethod.
        Assert.Equal("UnknownMethod", a["unbekannt"]);
        // Reading the button's name afterwards shows the connection is still up after both failed
        // calls.
        Assert.Equal("OK", a["danach"]);
    }
}
