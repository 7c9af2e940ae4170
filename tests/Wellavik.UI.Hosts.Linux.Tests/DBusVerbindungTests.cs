/*
 * Exercises DBusVerbindung against a private dbus-daemon, with every connection driven by one
 * LinuxSchleife on the test thread. Verbinde opens a socket, registers the connection with the
 * loop and runs until Bereit fires. Rufe sends a call and runs the loop until the reply arrives,
 * keeping the message with Behalte. Laufe runs the loop until a condition holds or 10 seconds
 * pass; the Takt source wakes the loop so the condition is checked again. A Python peer that reads
 * a passed descriptor, and stopping and resuming the daemon, cover descriptor passing and buffered
 * output.
 */
using System.Diagnostics;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Die Verbindung zum Bus gegen einen eigenen dbus-daemon, getrieben von der geteilten Schleife.
/// </summary>
public sealed class DBusVerbindungTests : IDisposable
{
    /// <summary>Ein Gegenüber in Python (python3-dbus), das durch einen mitgesandten Deskriptor liest.</summary>
    private const string Leser = """
        import os, sys, dbus, dbus.service
        from dbus.mainloop.glib import DBusGMainLoop
        from gi.repository import GLib
        DBusGMainLoop(set_as_default=True)
        bus = dbus.bus.BusConnection(sys.argv[1])
        class Leser(dbus.service.Object):
            @dbus.service.method('t.Leser', in_signature='h', out_signature='s')
            def Lies(self, fd):
                with os.fdopen(fd.take(), 'rb') as f: return f.read().decode()
        name = dbus.service.BusName('t.leser', bus)
        Leser(bus, '/t')
        print('bereit', flush=True)
        GLib.MainLoop().run()
        """;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own daemon and bus.
    /// </summary>
    private readonly Process _daemon;
    private Process? _leser;
    /// <summary>
    /// The dispatcher is passed to every Laufe call and disposed last.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.Erzeuge();
    private readonly LinuxWarten _warten = new();
    private readonly LinuxSchleife _schleife;
    private readonly string _adresse;

    public DBusVerbindungTests()
    {
        // --print-address=1 writes the bus address to standard output, and its first line is read
        // as the address.
        _daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address=1")
            { RedirectStandardOutput = true })!;
        _adresse = _daemon.StandardOutput.ReadLine()!;
        _schleife = new LinuxSchleife(_warten);
        // The ticker wakes the loop now and then, so a run that waits in vain still ends.
        _schleife.Melde(new Takt());
    }

    /// <summary>
    /// The peer and the daemon are killed first; the loop is disposed before the LinuxWarten it was
    /// built on.
    /// </summary>
    public void Dispose()
    {
        _leser?.Kill();
        _daemon.Kill();
        _schleife.Dispose();
        _warten.Dispose();
        _dispatcher.Dispose();
    }

    [Fact]
    public void DBus_MeldetSichAn()
    {
        // The host joins the session bus this way, with the address from the environment.
        var v = LinuxHost.StartePortal(_schleife, name => name == "DBUS_SESSION_BUS_ADDRESS" ? _adresse : null)!;
        try
        {
            int bereit = 0;
            v.Bereit += () => bereit++;
            Laufe(() => bereit > 0);
            // Bereit must fire exactly once, not once per wake-up of the loop.
            Assert.Equal(1, bereit);
            // The daemon assigns the unique name, and the test expects it to start with ":1." on
            // this fresh daemon.
            Assert.StartsWith(":1.", v.Name);
            Assert.True(v.Deskriptoren);
        }
        finally { Portal.Fensterportal.Bus = null; }
    }

    [Fact]
    public void DBus_RufBekommtAntwortOderFehler()
    {
        var a = Verbinde();
        // Asks the bus for the owner of the connection's own unique name; the reply's string must
        // be that name.
        var antwort = Rufe(a, "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "GetNameOwner", "s", Text(a.Name));
        Assert.Equal(DBusArt.Antwort, antwort.Art);
        Assert.Equal(a.Name, antwort.Leser().String());

        // A name nobody owns yields an error reply that carries the standard error name.
        var fehler = Rufe(a, "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "GetNameOwner", "s", Text("t.niemand"));
        Assert.Equal(DBusArt.Fehler, fehler.Art);
        Assert.Equal("org.freedesktop.DBus.Error.NameHasNoOwner", fehler.Fehlername);
    }

    [Fact]
    public void DBus_BedientAufrufe()
    {
        var a = Verbinde();
        var b = Verbinde();
        var c = Verbinde();
        // b answers Echo with its argument prefixed and answers every other method with a custom
        // error.
        b.Aufruf += n =>
        {
            if (n.Methode == "Echo") b.Antworte(n, "s", Text("zurück: " + n.Leser().String()));
            else b.Fehler(n, "t.Fehler.Nein", "nicht hier");
        };

        var echo = Rufe(a, b.Name, "/t", "t.Dienst", "Echo", "s", Text("hallo"));
        Assert.Equal((DBusArt.Antwort, "zurück: hallo"), (echo.Art, echo.Leser().String()));
        // An empty signature with a null body sends a call without arguments.
        var nein = Rufe(a, b.Name, "/t", "t.Dienst", "Anders", "", null);
        Assert.Equal((DBusArt.Fehler, "t.Fehler.Nein", "nicht hier"), (nein.Art, nein.Fehlername, nein.Leser().String()));
        // c has no Aufruf handler, so its connection answers by itself.
        var niemand = Rufe(a, c.Name, "/t", "t.Dienst", "Echo", "s", Text("hallo"));
        Assert.Equal("org.freedesktop.DBus.Error.UnknownMethod", niemand.Fehlername);
    }

    [Fact]
    public void DBus_SignalErreichtAbonnenten()
    {
        var a = Verbinde();
        var b = Verbinde();
        DBusNachricht? empfangen = null;
        // Behalte keeps the message after the handler returns. The AddMatch call below is what
        // makes the bus route signals of this interface to b.
        b.Signal += n => { if (n.Schnittstelle == "t.Klang") empfangen = n.Behalte(); };
        var abo = Rufe(b, "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "AddMatch", "s",
            Text("type='signal',interface='t.Klang'"));
        Assert.Equal(DBusArt.Antwort, abo.Art);

        // The signal has no destination, so it reaches b only through the match rule.
        a.SendeSignal("/t/quelle", "t.Klang", "Ton", "s", Text("la"));
        Laufe(() => empfangen != null);
        Assert.Equal((a.Name, "/t/quelle", "Ton", "la"),
            (empfangen!.Absender, empfangen.Pfad, empfangen.Methode, empfangen.Leser().String()));
    }

    [Fact]
    public void DBus_DeskriptorGehtMitDemAufruf()
    {
        var a = Verbinde();
        StarteLeser();
        // The body holds index 0 into the message's descriptor list, which is the pipe's read end.
        // The peer reads until end of file, which comes because Rohr has already closed the write
        // end.
        var antwort = Rufe(a, "t.leser", "/t", "t.Leser", "Lies", "h", Index(), Rohr("durch das Rohr"));
        Assert.Equal((DBusArt.Antwort, "durch das Rohr"), (antwort.Art, antwort.Leser().String()));
    }

    [Fact]
    public void DBus_GepufferteAufrufeTragenJeIhreDeskriptoren()
    {
        var a = Verbinde();
        StarteLeser();
        var antworten = new List<string>();
        // While the bus is stopped, a large signal fills the socket and the rest waits in the
        // output buffer, so both calls behind it are sent together later.
        Kill("-STOP");
        // 2 << 20 is 2,097,152 zero bytes, sent as a byte array.
        var fuellung = new DBusSchreiber();
        var feld = fuellung.BeginneFeld(1);
        fuellung.Bytes(new byte[2 << 20]);
        fuellung.BeendeFeld(feld);
        a.SendeSignal("/t", "t.Fuellung", "Viel", "ay", fuellung);
        // Each call carries its own pipe, so the order and contents of the answers show that each
        // descriptor stayed with its own call.
        a.Rufe("t.leser", "/t", "t.Leser", "Lies", "h", Index(), n => antworten.Add(n.Leser().String()), [Rohr("erstes")]);
        a.Rufe("t.leser", "/t", "t.Leser", "Lies", "h", Index(), n => antworten.Add(n.Leser().String()), [Rohr("zweites")]);
        Kill("-CONT");
        // The loop also stops if the connection closes, so that failure shows as a wrong list
        // rather than a timeout.
        Laufe(() => antworten.Count == 2 || a.Geschlossen);
        Assert.Equal(new[] { "erstes", "zweites" }, antworten);
    }

    [Fact]
    public void DBus_GeteilteSitzungBleibtNachDemAtspiDienstOffen()
    {
        // Schon angemeldet, wenn der Dienst sie bekommt: die Verbindung ist im Prozess geteilt.
        var a = Verbinde();
        var b = Verbinde();
        var dienst = new Barriere.AtspiDienst(a, _ => null);
        dienst.Dispose();
        // Die Antwort zeigt, dass die Verbindung steht und der Bus ihre Match-Regel schon hat.
        Assert.Equal(DBusArt.Antwort, Rufe(a, "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "GetId", "", null).Art);
        // Ein Statussignal danach erreicht die Verbindung, aber nicht mehr den Dienst.
        int signale = 0;
        a.Signal += n => { if (n.Methode == "PropertiesChanged") signale++; };
        var w = Text("org.a11y.Status");
        // Builds the rest of the body for signature sa{sv}as: a dictionary with the single entry
        // IsEnabled = true, then an empty string array. The values 8 and 4 match D-Bus alignment
        // for dict entries and strings.
        var feld = w.BeginneFeld(8);
        w.Struktur();
        w.String("IsEnabled");
        w.VarianteBool(true);
        w.BeendeFeld(feld);
        w.BeendeFeld(w.BeginneFeld(4));
        b.SendeSignal("/org/a11y/bus", "org.freedesktop.DBus.Properties", "PropertiesChanged", "sa{sv}as", w);
        Laufe(() => signale > 0);
        // The disposed service must not react to the status signal, even though the shared
        // connection still receives it.
        Assert.False(dienst.Eingeschaltet);
    }

    [Fact]
    public void DBus_SchliesstEinmalUndVergisstOffeneAufrufe()
    {
        var a = Verbinde();
        var b = Verbinde();
        bool angekommen = false, beantwortet = false;
        int zu = 0;
        b.Aufruf += n => angekommen = true;
        a.Zugemacht += () => zu++;
        // b records the call but never answers it, so the call stays open.
        a.Rufe(b.Name, "/t", "t.Dienst", "Warte", "", null, n => beantwortet = true);
        Laufe(() => angekommen);
        Assert.Equal(1, a.Offen);

        // Killing the daemon closes the socket under the connection.
        _daemon.Kill();
        Laufe(() => a.Geschlossen);
        a.Dispose();
        // Zugemacht fires once, although Dispose comes after the close. The open call is dropped
        // without its callback running, and the descriptor is reset to -1.
        Assert.Equal((1, 0, false, -1), (zu, a.Offen, beantwortet, a.Fd));
        // A call on a closed connection sends nothing and returns 0.
        Assert.Equal(0u, a.Rufe(b.Name, "/t", "t.Dienst", "Warte", "", null, n => beantwortet = true));
    }

    private DBusVerbindung Verbinde()
    {
        var v = new DBusVerbindung(DBusSocket.Verbinde(_adresse)!, Libc.Getuid());
        bool bereit = false;
        v.Bereit += () => bereit = true;
        _schleife.Melde(v);
        Laufe(() => bereit);
        return v;
    }

    private DBusNachricht Rufe(DBusVerbindung v, string ziel, string pfad, string schnittstelle, string methode,
        string signatur, DBusSchreiber? rumpf, params int[] deskriptoren)
    {
        DBusNachricht? antwort = null;
        v.Rufe(ziel, pfad, schnittstelle, methode, signatur, rumpf, n => antwort = n.Behalte(), deskriptoren);
        Laufe(() => antwort != null);
        return antwort!;
    }

    private void Laufe(Func<bool> fertig)
    {
        var uhr = Stopwatch.StartNew();
        // The condition is checked by the loop on each pass, and the 10-second limit is folded
        // into it; the assertion afterwards reports a timeout.
        _schleife.Laufe(_dispatcher, () => !fertig() && uhr.ElapsedMilliseconds < 10000);
        Assert.True(fertig(), "Der Bus hat nicht rechtzeitig geantwortet.");
    }

    private void StarteLeser()
    {
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(Leser);
        start.ArgumentList.Add(_adresse);
        _leser = Process.Start(start)!;
        var zeile = _leser.StandardOutput.ReadLineAsync();
        // The peer prints "bereit" only after it has claimed t.leser, so later calls to that name
        // cannot race its start.
        Assert.True(zeile.Wait(10000) && zeile.Result == "bereit", "Der Leser in Python meldet sich nicht.");
    }

    private void Kill(string signal) => Process.Start("kill", $"{signal} {_daemon.Id}")!.WaitForExit();

    private static DBusSchreiber Text(string text)
    {
        var w = new DBusSchreiber();
        w.String(text);
        return w;
    }

    /// <summary>Der Index 0 in die Deskriptoren der Nachricht.</summary>
    private static DBusSchreiber Index()
    {
        var w = new DBusSchreiber();
        w.UInt32(0);
        return w;
    }

    /// <summary>Das Leseende eines Rohrs, in dem schon der Text steht.</summary>
    private static unsafe int Rohr(string text)
    {
        int* fds = stackalloc int[2];
        Assert.Equal(0, Libc.Pipe2(fds, 0x80000)); // O_CLOEXEC
        Assert.True(Libc.SchreibeAlles(fds[1], System.Text.Encoding.UTF8.GetBytes(text)));
        // Closing the write end lets the reader reach end of file after the text. The text is
        // written before anyone reads, so it must fit in the pipe's buffer.
        Libc.Close(fds[1]);
        return fds[0];
    }

    private sealed class Takt : ISchleifenQuelle
    {
        /// <summary>
        /// No descriptor is watched; the value 20 returned from Vorbereiten only bounds how long
        /// the loop waits.
        /// </summary>
        public int Fd => -1;
        public int Vorbereiten(long jetzt) => 20;
        public void Bereit(bool lesbar, long jetzt) { }
    }
}
