/*
 * Drives the file chooser, printing and colour picker of an X11 window against desktop portals on
 * a private session bus that PortalBus starts and tears down. Most tests run an embedded Python
 * counterpart that owns org.freedesktop.portal.Desktop. Antworte writes its next reply into the
 * file antwort, the counterpart appends each request as one JSON line to log, and Protokoll reads
 * them back so a test can check what the host sent. PortalHost runs the host on its own thread;
 * window calls go through Auf, and the task form of Warte fails after 15 seconds. The real-portal
 * colour test instead starts xdg-desktop-portal with a stub backend and reads the screen.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.Portal;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Dateiauswahl, Druck und Pipette eines X11-Fensters durch die Desktop-Portale. Dateiauswahl und Druck antworten
/// über ein kleines Gegenüber in Python auf einem eigenen Bus (die GTK-Dialoge wären langsam und wacklig); die Pipette
/// läuft durchs echte xdg-desktop-portal mit dem Stand-in stubs/pipette.py.
/// </summary>
public sealed class PortalTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh bus and temp folder. Dispose ends the bus programs before deleting
    /// the folder the counterpart writes into.
    /// </summary>
    private readonly PortalBus _bus = new();
    private readonly string _ordner = Directory.CreateTempSubdirectory("portal").FullName;

    public void Dispose()
    {
        _bus.Dispose();
        Directory.Delete(_ordner, true);
    }

    [Fact]
    public void Portal_Dateiauswahl_OeffnenOrdnerSpeichern_AbbruchUndToken()
    {
        // Returns only once the counterpart owns org.freedesktop.portal.Desktop.
        StarteGegenstelle();
        var a = Path.Combine(_ordner, "a b.txt");
        var b = Path.Combine(_ordner, "b.txt");
        File.WriteAllText(a, "inhalt");
        File.WriteAllText(b, "");
        using var host = new PortalHost(_bus.Adresse);
        var auswahl = (IDateiauswahl)host.Fenster;

        Antworte(0, new Uri(a).AbsoluteUri, new Uri(b).AbsoluteUri);
        var eine = PortalHost.Warte(host.Auf(() => auswahl.OeffneAsync(new DateiOeffnenOptionen { Titel = "Eine" })));
        Assert.Equal(a, Assert.Single(eine).Pfad);
        // Reading through the returned entry opens the real file named by the URI.
        using (var lesen = new StreamReader(eine[0].OeffneLesenAsync().Result)) Assert.Equal("inhalt", lesen.ReadToEnd());

        // No new Antworte: the answer file still holds a and b, so this request gets the same two
        // URIs.
        var mehrere = PortalHost.Warte(host.Auf(() => auswahl.OeffneAsync(new DateiOeffnenOptionen { Mehrfach = true })));
        Assert.Equal([a, b], mehrere.Select(d => d.Pfad));
        Assert.Equal(1, (int)Protokoll()[^1]["optionen"]!["multiple"]!);

        Antworte(0, new Uri(_ordner).AbsoluteUri);
        // The folder picker arrives as OpenFile with directory set, and the single result is the
        // folder itself.
        var ordner = PortalHost.Warte(host.Auf(() => auswahl.WaehleOrdnerAsync(new OrdnerOptionen { Startpfad = _ordner })));
        Assert.Equal(Path.GetFileName(_ordner), Assert.Single(ordner).Name);
        Assert.Equal(1, (int)Protokoll()[^1]["optionen"]!["directory"]!);

        var ziel = Path.Combine(_ordner, "bericht.txt");
        Antworte(0, new Uri(ziel).AbsoluteUri);
        // Vorschlag and Standardendung join to current_name "bericht.txt". "*.Txt" becomes a
        // case-insensitive glob, sent in current_filter with type 0, the portal's code for a glob.
        var gespeichert = PortalHost.Warte(host.Auf(() => auswahl.SpeichereAsync(new DateiSpeichernOptionen
        {
            Vorschlag = "bericht", Standardendung = "txt", Dateitypen = [new Dateityp("Text", ["*.Txt"])],
        })))!;
        var speichern = Protokoll()[^1]["optionen"]!;
        Assert.Equal("bericht.txt", (string)speichern["current_name"]!);
        Assert.Equal("""["Text",[[0,"*.[tT][xX][tT]"]]]""", speichern["current_filter"]!.ToJsonString());
        // A file still to be saved has no size yet.
        Assert.Null(gespeichert.Groesse);
        using (var schreiben = new StreamWriter(gespeichert.OeffneSchreibenAsync().Result)) schreiben.Write("neu");
        Assert.Equal("neu", File.ReadAllText(ziel));

        // Code 1 is a cancelled dialog: opening yields an empty list and saving yields null.
        Antworte(1, new Uri(a).AbsoluteUri);
        Assert.Empty(PortalHost.Warte(host.Auf(() => auswahl.OeffneAsync(new DateiOeffnenOptionen()))));
        Assert.Null(PortalHost.Warte(host.Auf(() => auswahl.SpeichereAsync(new DateiSpeichernOptionen()))));

        // Ohne Antwort des Dialogs: der Token schliesst die Anfrage beim Portal.
        Antworte(-1);
        // With code -1 the counterpart registers the request but never sends Response, so only the
        // token can end the call.
        var abbruch = new CancellationTokenSource();
        var offen = host.Auf(() => auswahl.OeffneAsync(new DateiOeffnenOptionen(), abbruch.Token));
        // Six requests came before this one: three opens, one save, and one cancelled open and
        // save. Seven entries therefore mean the pending OpenFile has arrived.
        PortalHost.Warte(() => Protokoll().Count == 7, "die siebte Anfrage");
        // The token is cancelled on the host thread through Auf.
        host.Auf(() => { abbruch.Cancel(); return 0; });
        Assert.True(SpinWait.SpinUntil(() => offen.IsCompleted, 10000));
        Assert.True(offen.IsCanceled);
        // Cancelling must also close the request at the portal: the eighth entry is Close on the
        // seventh request's path.
        PortalHost.Warte(() => Protokoll().Count == 8, "das Schliessen");
        Assert.Equal("Close", (string)Protokoll()[7]["methode"]!);
        Assert.Equal((string)Protokoll()[6]["pfad"]!, (string)Protokoll()[7]["pfad"]!);
    }

    [Fact]
    public void Portal_Druck_ZweiSeitenAlsPdf_AbbruchGibtFalse()
    {
        StarteGegenstelle();
        using var host = new PortalHost(_bus.Adresse);
        var druck = (IDruckdienst)host.Fenster;
        Assert.True(host.Auf(() => druck.KannDrucken));
        // A5 given as 148 × 210 mm and turned to landscape.
        var einrichtung = new Seiteneinrichtung(new Seitenformat("A5", 148, 210), quer: true);
        // The two surfaces differ in pixel size, yet both PDF pages come out equal, so page size
        // follows the page setup.
        var auftrag = new Druckauftrag("Zwei Seiten", einrichtung, [new PixelFlaeche(300, 200), new PixelFlaeche(10, 10)]);

        Antworte(0);
        // A print is PreparePrint, then Print. The token 7 returned from PreparePrint must
        // reappear in Print's options.
        Assert.True(PortalHost.Warte(host.Auf(() => druck.DruckeAsync(auftrag))));
        var protokoll = Protokoll();
        Assert.Equal(["PreparePrint", "Print"], protokoll.Select(p => (string)p["methode"]!));
        Assert.Equal("landscape", (string)protokoll[0]["seite"]!["Orientation"]!);
        Assert.Equal(7, (int)protokoll[1]["optionen"]!["token"]!);
        // The counterpart stores the PDF it read from the passed descriptor as druck.pdf.
        var info = PortalHost.Rufe("pdfinfo", "-f", "1", "-l", "2", Path.Combine(_ordner, "druck.pdf"));
        Assert.Contains("Pages:           2", info);
        // A5 quer: 210 × 148 mm = 595,28 × 419,53 pt.
        Assert.Contains("Page    1 size:  595.276 x 419.528 pts", info);
        Assert.Contains("Page    2 size:  595.276 x 419.528 pts", info);

        // Cancelling at PreparePrint gives false, and no Print follows, as the last log entry
        // shows.
        Antworte(1);
        Assert.False(PortalHost.Warte(host.Auf(() => druck.DruckeAsync(auftrag))));
        Assert.Equal("PreparePrint", (string)Protokoll()[^1]["methode"]!);
    }

    [Fact]
    public void Portal_Pipette_EchtesPortal_FarbeUnterDemZeiger()
    {
        // Only gtk.portal and pipette.portal are offered to xdg-desktop-portal, through
        // XDG_DESKTOP_PORTAL_DIR.
        var portale = Directory.CreateDirectory(Path.Combine(_ordner, "portale")).FullName;
        File.Copy("/usr/share/xdg-desktop-portal/portals/gtk.portal", Path.Combine(portale, "gtk.portal"));
        File.Copy(Path.Combine(PortalBus.Wurzel, "stubs/pipette.portal"), Path.Combine(portale, "pipette.portal"));
        // The stub backend is started and waited on first, then the portal itself with GNOME as
        // the current desktop.
        _bus.Starte("/usr/bin/python3", [Path.Combine(PortalBus.Wurzel, "stubs/pipette.py")]);
        PortalHost.Warte(() => _bus.HatBesitzer("org.freedesktop.impl.portal.desktop.wellavik"), "die Pipette");
        _bus.Starte("/usr/libexec/xdg-desktop-portal", [],
            ("XDG_CURRENT_DESKTOP", "GNOME"), ("XDG_DESKTOP_PORTAL_DIR", portale));
        PortalHost.Warte(() => _bus.HatBesitzer("org.freedesktop.portal.Desktop"), "das Portal");
        // The root is painted #3366cc and the pointer is moved onto it, so the colour under the
        // pointer is known.
        PortalHost.Rufe("xsetroot", "-solid", "#3366cc");
        PortalHost.Rufe("xdotool", "mousemove", "1010", "750");
        using var host = new PortalHost(_bus.Adresse);
        var pipette = (IPipette)host.Fenster;
        Assert.True(host.Auf(() => pipette.KannWaehlen));
        Assert.Equal(Color.FromRgb(0x33, 0x66, 0xcc), PortalHost.Warte(host.Auf(() => pipette.WaehleAsync())));
    }

    [Fact]
    public void Portal_Pipette_AbgebrochenIstNull_AuchMitFarbe()
    {
        StarteGegenstelle();
        using var host = new PortalHost(_bus.Adresse);
        var pipette = (IPipette)host.Fenster;
        // Antworte always adds the colour 0.2, 0.4, 0.8, which is 0x33, 0x66, 0xcc at 255 per
        // channel. Code 1 must still yield null.
        Antworte(1);
        Assert.Null(PortalHost.Warte(host.Auf(() => pipette.WaehleAsync())));
    }

    [Fact]
    public void Portal_OhneSitzungsbus_KannNichts()
    {
        // Without a session bus, every portal feature reports unavailable and there is no tray
        // service.
        using var host = new PortalHost(null);
        Assert.False(host.Auf(() => ((IDateiauswahl)host.Fenster).KannOeffnen));
        Assert.False(host.Auf(() => ((IDruckdienst)host.Fenster).KannDrucken));
        Assert.False(host.Auf(() => ((IPipette)host.Fenster).KannWaehlen));
        Assert.Null(TrayIcon.Dienst);
    }

    /// <summary>
    /// Only file URIs with an empty or localhost host become paths, percent-decoded as UTF-8. Other
    /// hosts, schemes and non-URIs are dropped.
    /// </summary>
    [Theory]
    [InlineData("file:///tmp/a%20b%C3%A4", "/tmp/a bä")]
    [InlineData("file://localhost/tmp/x", "/tmp/x")]
    [InlineData("file://andere/tmp/x", null)]
    [InlineData("https://host/tmp/x", null)]
    [InlineData("kein uri", null)]
    public void Portalplan_Pfade_NurOertlicheDateien(string uri, string? pfad)
        => Assert.Equal(pfad is null ? [] : [pfad], Portalplan.Pfade([uri]));

    /// <summary>
    /// "*.*" widens to "*", and each letter becomes a bracket of its lower and upper case, across
    /// every dot.
    /// </summary>
    [Theory]
    [InlineData("*.*", "*")]
    [InlineData("*.Png", "*.[pP][nN][gG]")]
    [InlineData("*.tar.gz", "*.[tT][aA][rR].[gG][zZ]")]
    public void Portalplan_Muster_OhneGrossKlein(string muster, string erwartet) => Assert.Equal(erwartet, Portalplan.Muster(muster));

    /// <summary>Was das Gegenüber auf die nächste Anfrage antwortet: Code (−1 = gar nicht) und URIs; als Farbe stets #3366cc.</summary>
    private void Antworte(int code, params string[] uris)
        => File.WriteAllText(Path.Combine(_ordner, "antwort"), new JsonObject
        {
            ["code"] = code, ["uris"] = new JsonArray([.. uris.Select(u => (JsonNode)u)]), ["farbe"] = new JsonArray(0.2, 0.4, 0.8),
        }.ToJsonString());

    /// <summary>
    /// A missing log means no request yet and gives an empty list. Otherwise each line is one JSON
    /// object from the counterpart.
    /// </summary>
    private List<JsonNode> Protokoll()
    {
        var datei = Path.Combine(_ordner, "log");
        return File.Exists(datei) ? [.. File.ReadAllLines(datei).Select(z => JsonNode.Parse(z)!)] : [];
    }

    private void StarteGegenstelle()
    {
        // The script gets the test folder as its argument; there it reads antwort and writes log
        // and druck.pdf.
        var skript = Path.Combine(_ordner, "portal.py");
        File.WriteAllText(skript, Gegenstelle);
        _bus.Starte("/usr/bin/python3", [skript, _ordner]);
        PortalHost.Warte(() => _bus.HatBesitzer("org.freedesktop.portal.Desktop"), "das Gegenüber");
    }

    /// <summary>
    /// Das Gegenüber: FileChooser, Print und Screenshot.PickColor von org.freedesktop.portal.Desktop. Jede Anfrage wird
    /// im Protokoll vermerkt und nach der Datei „antwort“ mit Response beantwortet; Print legt die PDF als druck.pdf ab.
    /// </summary>
    private const string Gegenstelle = """
        import dbus, dbus.service, json, os, sys
        from dbus.mainloop.glib import DBusGMainLoop
        from gi.repository import GLib
        DBusGMainLoop(set_as_default=True)
        ordner, bus, P = sys.argv[1], dbus.SessionBus(), 'org.freedesktop.portal.'
        def merke(**k):
            with open(ordner + '/log', 'a') as f: f.write(json.dumps(k) + '\n')
        class Anfrage(dbus.service.Object):
            @dbus.service.method(P + 'Request')
            def Close(self):
                merke(methode='Close', pfad=self.__dbus_object_path__)
                self.remove_from_connection()
            @dbus.service.signal(P + 'Request', signature='ua{sv}')
            def Response(self, code, ergebnis): pass
        class Portal(dbus.service.Object):
            def frage(self, methode, sender, o, ergebnis, **mehr):
                a = json.load(open(ordner + '/antwort'))
                pfad = '/org/freedesktop/portal/desktop/request/%s/%s' % (sender[1:].replace('.', '_'), o['handle_token'])
                merke(methode=methode, pfad=pfad, optionen=o, **mehr)
                anfrage = Anfrage(bus, pfad)
                def antworte():
                    anfrage.Response(dbus.UInt32(a['code']), dbus.Dictionary(ergebnis(a), signature='sv'))
                    anfrage.remove_from_connection()
                if a['code'] >= 0: GLib.idle_add(antworte)
                return pfad
            @dbus.service.method(P + 'FileChooser', in_signature='ssa{sv}', out_signature='o', sender_keyword='s')
            def OpenFile(self, eltern, titel, o, s): return self.frage('OpenFile', s, o, Uris)
            @dbus.service.method(P + 'FileChooser', in_signature='ssa{sv}', out_signature='o', sender_keyword='s')
            def SaveFile(self, eltern, titel, o, s): return self.frage('SaveFile', s, o, Uris)
            @dbus.service.method(P + 'Print', in_signature='ssa{sv}a{sv}a{sv}', out_signature='o', sender_keyword='s')
            def PreparePrint(self, eltern, titel, einstellungen, seite, o, s):
                return self.frage('PreparePrint', s, o, lambda a: {'token': dbus.UInt32(7)}, seite=seite)
            @dbus.service.method(P + 'Print', in_signature='ssha{sv}', out_signature='o', sender_keyword='s')
            def Print(self, eltern, titel, fd, o, s):
                with os.fdopen(fd.take(), 'rb') as f, open(ordner + '/druck.pdf', 'wb') as z: z.write(f.read())
                return self.frage('Print', s, o, lambda a: {})
            @dbus.service.method(P + 'Screenshot', in_signature='sa{sv}', out_signature='o', sender_keyword='s')
            def PickColor(self, eltern, o, s):
                return self.frage('PickColor', s, o, lambda a: {'color': dbus.Struct(a['farbe'], signature='ddd')})
        def Uris(a): return {'uris': dbus.Array(a['uris'], signature='s')}
        Portal(bus, '/org/freedesktop/portal/desktop')
        name = dbus.service.BusName('org.freedesktop.portal.Desktop', bus)
        GLib.MainLoop().run()
        """;
}

/// <summary>Ein eigener Sitzungsbus (dbus-daemon) samt den Programmen, die an ihm laufen; alles endet mit ihm.</summary>
internal sealed class PortalBus : IDisposable
{
    private readonly Process _daemon;
    private readonly List<Process> _programme = [];
    /// <summary>
    /// Standard output of each started program, filled on reader threads, so Starte and Ausgabe
    /// lock it.
    /// </summary>
    private readonly Dictionary<Process, System.Text.StringBuilder> _ausgaben = [];

    /// <summary>Die Wurzel des Projekts (für stubs/).</summary>
    public static string Wurzel { get; } = Quelle();

    /// <summary>
    /// CallerFilePath gives this source file's compile-time path, and two directories above its
    /// folder is the root holding stubs/.
    /// </summary>
    private static string Quelle([CallerFilePath] string datei = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(datei)!, "../.."));

    /// <summary>
    /// Ein eigener Laufzeitordner: was der Bus weckt (GTK-Backend, AT-SPI-Starter, Dokumentportal), legt dort seine Sockets
    /// ab und nimmt nicht die der übrigen Tests ein.
    /// </summary>
    private readonly string _laufzeit = Directory.CreateTempSubdirectory("portalbus").FullName;

    public PortalBus()
    {
        // --print-address=1 makes the daemon print its address, so the first line read is the bus
        // address.
        _daemon = Process.Start(Umgebung(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address=1")))!;
        Adresse = _daemon.StandardOutput.ReadLine()!;
    }

    private ProcessStartInfo Umgebung(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        // Every process started here shares the private runtime folder and runs with NO_AT_BRIDGE
        // set.
        start.Environment["XDG_RUNTIME_DIR"] = _laufzeit;
        start.Environment["NO_AT_BRIDGE"] = "1";
        return start;
    }

    public string Adresse { get; }

    public Process Starte(string programm, string[] argumente, params (string Name, string Wert)[] umgebung)
    {
        var start = Umgebung(new ProcessStartInfo(programm, argumente));
        start.Environment["DBUS_SESSION_BUS_ADDRESS"] = Adresse;
        // Extra pairs are applied last and may override any value set above, including the bus
        // address.
        foreach (var (name, wert) in umgebung) start.Environment[name] = wert;
        var p = Process.Start(start)!;
        var ausgabe = _ausgaben[p] = new();
        // Output events arrive on other threads, hence the lock on the builder.
        p.OutputDataReceived += (_, z) => { lock (ausgabe) ausgabe.AppendLine(z.Data); };
        // Error output is read and discarded, so a full pipe cannot stall the program.
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _programme.Add(p);
        return p;
    }

    /// <summary>Was das Programm bisher ausgegeben hat.</summary>
    public string Ausgabe(Process p)
    {
        var ausgabe = _ausgaben[p];
        lock (ausgabe) return ausgabe.ToString();
    }

    /// <summary>
    /// gdbus is pointed at the private bus by address, not at the user's session bus.
    /// </summary>
    public string Rufe(params string[] argumente) => PortalHost.Rufe("gdbus", ["call", "--address", Adresse, .. argumente]);

    /// <summary>
    /// NameHasOwner answers a boolean; only the text "true" in gdbus's printed reply is checked.
    /// </summary>
    public bool HatBesitzer(string name)
        => Rufe("-d", "org.freedesktop.DBus", "-o", "/org/freedesktop/DBus", "-m", "org.freedesktop.DBus.NameHasOwner", name).Contains("true");

    public void Dispose()
    {
        // Programs are killed before the daemon they are attached to.
        foreach (var p in _programme) Beende(p);
        _programme.Clear();
        Beende(_daemon);
        // Das Dokumentportal hängt seinen Ordner dort erst aus, wenn es mit dem Bus endet.
        SpinWait.SpinUntil(() =>
        {
            // Deletion fails with IOException while the folder is still held. It is retried for up
            // to five seconds, then given up silently.
            try { Directory.Delete(_laufzeit, true); return true; }
            catch (IOException) { return false; }
        }, 5000);
    }

    public static void Beende(Process p)
    {
        // Kills only a running process; the wait returns after five seconds at most, ended or not.
        if (!p.HasExited) p.Kill();
        p.WaitForExit(5000);
    }
}

/// <summary>Ein <see cref="LinuxHost"/> unter X11 auf eigenem Faden mit einem Fenster; Arbeit geht über seinen Dispatcher.</summary>
internal sealed class PortalHost : X11Lauf
{
    /// <param name="bus">Der Sitzungsbus, oder <c>null</c> für keinen.</param>
    /// <param name="anlauf">Läuft im Anwendungsstart.</param>
    public PortalHost(string? bus, Action? anlauf = null)
        : base(_ => anlauf?.Invoke(), ("NO_AT_BRIDGE", "1"), ("DBUS_SESSION_BUS_ADDRESS", bus))
    {
        // Every PortalHost starts with one open window.
        Fenster = Oeffne("Portal", 160, 100);
        // Bis Hello beantwortet ist, hat die Verbindung keinen Namen und das Portal keine Anfragepfade.
        if (bus != null) Warte(() => Auf(() => Fensterportal.Bus?.Name != null), "den Sitzungsbus");
    }

    public IHostWindow Fenster { get; }

    /// <summary>
    /// A faulted task surfaces through Result as AggregateException; a silent portal fails the test
    /// instead of hanging it.
    /// </summary>
    public static T Warte<T>(Task<T> aufgabe)
    {
        Assert.True(aufgabe.Wait(15000), "Keine Antwort.");
        return aufgabe.Result;
    }
}
