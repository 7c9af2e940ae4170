using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Die geteilte X11-Verbindung: alle Fenster, Cursor- und Zwischenablage-Dienste auf einer Leitung.</summary>
[SupportedOSPlatform("linux")]
internal sealed unsafe partial class X11Verbindung : ISchleifenQuelle, IDisposable
{
    /// <summary>Obergrenze fremder Ablageinhalte, die eine Anwendung anfordert (256 KiB, wie unter Windows).</summary>
    public const int MaxZwischenablage = 262144;

    /// <summary>Hoechstzahl Zeichen eines Ablagetexts.</summary>
    private const int MaxZeichen = 1048576;

    /// <summary>Ereignismaske PropertyChangeMask.</summary>
    private const int PropertyChangeMask = 1 << 22;

    /// <summary>Ereignistyp SelectionNotify.</summary>
    private const int SelectionNotify = 31;

    /// <summary>poll: Daten lesbar (POLLIN).</summary>
    private const short PollIn = 1;

    /// <summary>
    ///     Menge der geoeffneten Verbindungen. Fehlerbehandler haengen am Prozess; sie duerfen nur
    ///     genau einmal gesetzt und genau einmal wieder entfernt werden.
    /// </summary>
    private static readonly object Sperre = new();
    /// <summary>
    /// Count of open connections; the process-wide handlers are installed for the first and
    /// restored only when this drops back to zero.
    /// </summary>
    private static int _offen;
    private static nint _alterFehlerbehandler, _alterIoBehandler;

    /// <summary>Unsichtbares Besitzerfenster der eigenen Auswahl.</summary>
    private readonly nuint _hilfsfenster;

    /// <summary>Text der eigenen Auswahl, mit dem sofort geantwortet wird.</summary>
    private string? _eigenerText;

    /// <summary>Wiederverwendbarer Ereignisblock fuer NextEvent.</summary>
    private XEreignis _ereignis;

    /// <summary>Eigentum der Auswahl; hier nur gemeinsame Atome, keine Handles.</summary>
    private readonly nuint _clipboard, _targets, _incr, _textPlain, _auswahlEigenschaft;

    /// <summary>
    /// Runs after the error handlers are installed, so X errors raised while interning atoms or
    /// creating the helper window are counted instead of ending the process.
    /// </summary>
    private X11Verbindung(nint display)
    {
        Display = display;
        Bildschirm = X11.DefaultScreen(display);
        Wurzel = X11.RootWindow(display, Bildschirm);
        Zeiger = new X11Zeiger(display, Wurzel);
        Visual = X11.DefaultVisual(display, Bildschirm);
        Tiefe = X11.DefaultDepth(display, Bildschirm);
        // Vom ersten Fenster an gebraucht: WM_PROTOCOLS, Loesch-Nachricht, Titel in UTF-8.
        WmProtokolle = Atom("WM_PROTOCOLS");
        WmLoeschen = Atom("WM_DELETE_WINDOW");
        NetWmName = Atom("_NET_WM_NAME");
        NetWmState = Atom("_NET_WM_STATE");
        NetMaxSenkrecht = Atom("_NET_WM_STATE_MAXIMIZED_VERT");
        NetMaxWaagrecht = Atom("_NET_WM_STATE_MAXIMIZED_HORZ");
        NetVerborgen = Atom("_NET_WM_STATE_HIDDEN");
        NetVollbild = Atom("_NET_WM_STATE_FULLSCREEN");
        NetAktiv = Atom("_NET_ACTIVE_WINDOW");
        Utf8 = Atom("UTF8_STRING");
        _clipboard = Atom("CLIPBOARD");
        _targets = Atom("TARGETS");
        _incr = Atom("INCR");
        _textPlain = Atom("text/plain;charset=utf-8");
        _auswahlEigenschaft = Atom("WELLAVIK_AUSWAHL");
        Xdnd = new Xdnd.Atome(
            Atom("XdndAware"), Atom("XdndEnter"), Atom("XdndPosition"), Atom("XdndStatus"),
            Atom("XdndLeave"), Atom("XdndDrop"), Atom("XdndFinished"), Atom("XdndSelection"),
            Atom("XdndTypeList"), Atom("XdndActionCopy"), Atom("XdndActionMove"),
            Atom("XdndActionLink"), Atom("XdndActionAsk"));
        XdndEigenschaft = Atom("WELLAVIK_XDND");
        // The resource string may be absent; the DPI is then parsed from null, and at most 65536
        // bytes are read otherwise.
        byte* betten = X11.ResourceManagerString(display);
        Skalierung = LinuxMass.AusXftDpi(betten == null ? null : Textumwandlung.AusUtf8Zeiger(betten, 65536));
        // Verlorene Repeat-Ereignisse sollen nicht so aussehen wie losgelassene Tasten (XKB).
        int verlust;
        // Without detectable auto-repeat, a held key shows up as alternating release and press
        // events.
        X11.XkbSetDetectableAutoRepeat(display, 1, &verlust);
        // Setting the environment variable forces shared memory off even when the server offers
        // it.
        Shm = Environment.GetEnvironmentVariable("WELLAVIK_UI_X11_OHNE_SHM") is null && ShmVorhanden(display);
        // Leeres Sprachraumschild = Umgebungsvariablen: XCompose und Tastengruppe wirken dann wie in jedem Terminal.
        X11.SetLocale(0, "");
        // The input method is opened only if the locale modifiers were accepted; otherwise
        // Eingabemethode stays 0 and Dispose skips closing it.
        if (X11.SetLocaleModifiers("") != 0)
            Eingabemethode = X11.OpenIM(display, 0, 0, 0);
        // Unsichtbar, nie gemappt; das Ereignis kommt damit wie bei jedem anderen Fenster zur Auswahl.
        _hilfsfenster = X11.CreateSimpleWindow(display, Wurzel, 0, 0, 1, 1, 0, 0, 0);
        // PropertyChangeMask lets the helper window see property changes on itself, which
        // selection transfers deliver through.
        X11.SelectInput(display, _hilfsfenster, PropertyChangeMask);
    }

    /// <summary>
    ///     Die MIT-SHM-Erweiterung fehlt etwa bei entfernten Anzeigen oder ohne passende Bibliothek;
    ///     dann wird ohne sie gearbeitet.
    /// </summary>
    private static bool ShmVorhanden(nint display)
    {
        // libX11 may load while the MIT-SHM entry points are missing; any other exception still
        // propagates.
        try { return X11.ShmQueryExtension(display) != 0; }
        catch (Exception ausnahme) when (ausnahme is DllNotFoundException or EntryPointNotFoundException)
        { return false; }
    }

    public nint Display { get; }

    public int Bildschirm { get; }

    public nuint Wurzel { get; }

    public X11Zeiger Zeiger { get; }

    public nint Visual { get; }

    public int Tiefe { get; }

    /// <summary>Gemeinsamer Speicher (MIT-SHM) verfuegbar; abschaltbar per Umgebungsvariable.</summary>
    public bool Shm { get; private set; }

    public nint Eingabemethode { get; }

    public double Skalierung { get; }

    /// <summary>Anzahl der vom Fehlerbehandler gezaehlten X-Fehler.</summary>
    public static int Fehler => X11Fehler.Anzahl;

    public int Fd => X11.ConnectionNumber(Display);

    public int AnzahlFenster => _fenster.Count;

    /// <summary>Letztes Fenster ist zu; der Besitzer beendet das Antworten.</summary>
    public event Action? FensterGeschlossen;

    /// <summary>Oeffnet die Standardanzeige; <c>null</c>, wenn libX11 oder die Anzeige fehlt.</summary>
    public static X11Verbindung? Verbinde()
    {
        Bibliotheken.Richte();
        nint display;
        try { display = X11.OpenDisplay(null); }
        catch (DllNotFoundException) { return null; }
        // A zero handle means no display could be reached, for example when DISPLAY is unset; no
        // handlers are installed then.
        if (display == 0) return null;
        InstalliereBehandler();
        try { return new X11Verbindung(display); }
        catch
        {
            // If construction fails, the display is closed and the handler count is rolled back,
            // so a failed attempt leaves no process state behind.
            X11.CloseDisplay(display);
            EntferneBehandler();
            throw;
        }
    }

    /// <summary>Setzt die eigenen Fehlerbehandler, sobald die erste Verbindung geoeffnet wird, und merkt sich die alten.</summary>
    private static void InstalliereBehandler()
    {
        lock (Sperre)
        {
            if (_offen++ > 0) return;
            _alterFehlerbehandler = X11.SetErrorHandlerZeiger((nint)(delegate* unmanaged<nint, nint, int>)&Fehlerbehandler);
            _alterIoBehandler = X11.SetIOErrorHandlerZeiger((nint)(delegate* unmanaged<nint, int>)&IoFehlerbehandler);
        }
    }

    /// <summary>Stellt die alten Fehlerbehandler wieder her, sobald die letzte Verbindung geschlossen ist.</summary>
    private static void EntferneBehandler()
    {
        lock (Sperre)
        {
            // The zero check keeps an unbalanced call from driving the count negative and
            // restoring handlers twice.
            if (_offen == 0 || --_offen > 0) return;
            X11.SetErrorHandlerZeiger(_alterFehlerbehandler);
            X11.SetIOErrorHandlerZeiger(_alterIoBehandler);
        }
    }

    /// <summary>Offene Fenster nach ihrem X11-Handle.</summary>
    private readonly Dictionary<nuint, X11Fenster> _fenster = new();
    /// <summary>Schon einmal aufgeloeste Atomnamen; Atome stehen dem Server lange und immer auf dieselbe Nummer.</summary>
    private readonly Dictionary<nuint, string> _atomnamen = new();
    /// <summary>
    /// Reused snapshot of due windows, so that a Takt callback that opens or closes a window does
    /// not change _fenster while it is being enumerated.
    /// </summary>
    private readonly List<X11Fenster> _faellig = new();

    /// <summary>Menge der Atome, weil die Protokollverhandlung jedes davon anderswo braucht.</summary>
    public nuint WmProtokolle, WmLoeschen, NetWmName, NetWmState, NetMaxSenkrecht,
        NetMaxWaagrecht, NetVerborgen, NetVollbild, NetAktiv, Utf8;

    public nuint Atom(string name) => X11.InternAtom(Display, name, 0);

    /// <summary>Xdnd: die Ziehdaten, wenn das genannte Fenster selbst zieht.</summary>
    public Eingabe.DataObject? EigeneZiehdaten(nuint quelle)
        => _fenster.TryGetValue(quelle, out X11Fenster? a) ? a.EigeneZiehdaten(quelle) : null;

    /// <summary>Xdnd: die geteilten Atome der Ziehverhandlung.</summary>
    public Xdnd.Atome Xdnd { get; }

    /// <summary>Xdnd: die gemeinsame Eigentumsverhandlung eines Zielfensters.</summary>
    public nuint XdndEigenschaft { get; }

    /// <summary>
    ///     Die Atomnamen liegen dem Server; damit lassen sich Ziel-Antworten fremder Programme
    ///     lesen, ohne jedes Atom eines Dutzend Quellprogramme im Voraus zu kennen.
    /// </summary>
    public string? AtomName(nuint atom)
    {
        if (atom == 0) return null;
        if (_atomnamen.TryGetValue(atom, out string? bekannt)) return bekannt;
        byte* name = X11.GetAtomName(Display, atom);
        if (name == null) return null;
        try { bekannt = Textumwandlung.AusUtf8Zeiger(name, 256); }
        finally { X11.Free(name); }
        // The cache is capped at 4096 entries; once it is full, names are still returned but
        // fetched from the server every time.
        if (_atomnamen.Count < 4096) _atomnamen[atom] = bekannt;
        return bekannt;
    }

    public X11Fenster ErzeugeFenster(FensterOptionen optionen)
    {
        X11Fenster fenster = new(this, optionen);
        _fenster[fenster.Fenster] = fenster;
        return fenster;
    }

    public void Entferne(X11Fenster f)
    {
        _fenster.Remove(f.Fenster);
        if (_fenster.Count == 0) FensterGeschlossen?.Invoke();
    }

    /// <summary>Schaltet gemeinsamen Speicher fuer diese Verbindung ab.</summary>
    public void ShmAus() => Shm = false;

    /// <summary>Schlaf bis zum naechsten Takt; <c>-1</c>, wenn keiner mehr faellig wird.</summary>
    public int Vorbereiten(long jetzt)
    {
        X11.Flush(Display);
        // Flush can pull queued events into the buffer; if any are waiting, the loop must not
        // sleep before handling them.
        if (X11.Pending(Display) > 0) return 0;                 // erst die Arbeit vorholen, nicht schlafen
        int wartezeit = -1;
        // A wait of -1 means no window wants a tick, so the caller may block until the socket
        // becomes readable.
        foreach (X11Fenster fenster in _fenster.Values)
            if (fenster.TaktAngefordert)
                wartezeit = Taktplan.Kuerzeste(wartezeit, Taktplan.Wartezeit(jetzt, fenster.LetzterTakt));
        return wartezeit;
    }

    public void Bereit(bool lesbar, long jetzt)
    {
        // Anstehende Ereignisse werden unabhaengig von der Lesbarkeit abgearbeitet, hoechstens 10000 je Runde.
        fixed (XEreignis* ereignis = &_ereignis)
        {
            // The 10000 cap keeps a flood of events from starving the frame ticks that follow in
            // the same round.
            for (int naegstes = 0; naegstes < 10000 && X11.Pending(Display) > 0; naegstes++)
            {
                X11.NextEvent(Display, ereignis);
                // Erst die Bibliothek: Eingabemethoden (Ibus, Fcitx) fangen ihre Ereignisse darin ab; wer sie
                // selbst liest, versteht reihum kein Zeichen mehr.
                if (X11.FilterEvent(ereignis, 0) != 0) continue;
                Verteile(ereignis);
            }
        }
        _faellig.Clear();
        foreach (X11Fenster fenster in _fenster.Values)
            if (fenster.TaktAngefordert && Taktplan.Wartezeit(jetzt, fenster.LetzterTakt) == 0)
                _faellig.Add(fenster);
        foreach (X11Fenster fenster in _faellig)
            fenster.Takt(jetzt);
        _faellig.Clear();
    }

    /// <summary>
    ///     Gibt ein Ereignis an sein Fenster; die Auswahl des Hilfsfensters beantwortet die Verbindung
    ///     selbst: eine Anfrage mit dem eigenen Text, ein Verlust loescht ihn.
    /// </summary>
    private void Verteile(XEreignis* e)
    {
        // Bei SelectionRequest steht an dieser Stelle der Besitzer.
        if (e->Irgendein.Fenster == _hilfsfenster)
        {
            if (e->Typ == X11.SelectionRequest && e->AuswahlAnfrage.Auswahl == _clipboard) BeantworteAuswahl(&e->AuswahlAnfrage);
            else if (e->Typ == XK.SelectionClear) _eigenerText = null;
            return;
        }
        if (_fenster.TryGetValue(e->Irgendein.Fenster, out X11Fenster? fenster)) fenster.Verarbeite(e, Libc.Jetzt);
    }

    /// <summary>Antwortet auf eine CLIPBOARD-Anfrage: die Zielliste oder der eigene Text in UTF-8, sonst eine Absage (Eigenschaft 0).</summary>
    private void BeantworteAuswahl(XAuswahlAnfrage* anfrage)
    {
        XEreignis n = default;
        n.Auswahl = new XAuswahl
        {
            Typ = SelectionNotify,
            Anfrager = anfrage->Anfrager,
            Auswahl = anfrage->Auswahl,
            Ziel = anfrage->Ziel,
            // Aeltere Anfrager nennen keine Eigenschaft; dann gilt das Ziel (ICCCM 2.2).
            Eigenschaft = anfrage->Eigenschaft == 0 ? anfrage->Ziel : anfrage->Eigenschaft,
            Zeit = anfrage->Zeit,
        };
        if (anfrage->Ziel == _targets)
        {
            nuint* ziele = stackalloc nuint[] { _targets, Utf8, _textPlain };
            X11.ChangeProperty(Display, anfrage->Anfrager, n.Auswahl.Eigenschaft, X11.XaAtom, 32,
                X11.PropModeReplace, ziele, 3);
        }
        else if ((anfrage->Ziel == Utf8 || anfrage->Ziel == _textPlain) && _eigenerText is { } text)
        {
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
            fixed (byte* p = utf8)
                X11.ChangeProperty(Display, anfrage->Anfrager, n.Auswahl.Eigenschaft, anfrage->Ziel, 8,
                    X11.PropModeReplace, p, LinuxText.KuerzeUtf8(utf8, MaxZwischenablage));
        }
        else n.Auswahl.Eigenschaft = 0;
        X11.SendEvent(Display, anfrage->Anfrager, 0, 0, &n);
        X11.Flush(Display);
    }

    /// <summary>
    ///     Ablage holen: uebersetzter UTF-8-Text, falls anstehend. Wartet bis zu 2 s auf den Besitzer;
    ///     antwortet er nicht in der Frist, gibt es <c>null</c>.
    /// </summary>
    public string? LeseText(nuint anfrager)
    {
        // If this process owns the clipboard, it answers directly; a ConvertSelection to itself
        // would wait on its own unanswered request for the full timeout.
        if (X11.GetSelectionOwner(Display, _clipboard) == _hilfsfenster) return _eigenerText;
        X11.ConvertSelection(Display, _clipboard, Utf8, _auswahlEigenschaft, _hilfsfenster, 0);
        X11.Flush(Display);
        XEreignis e;                                            // nur die Antwort an das Hilfsfenster wird abgeholt
        long ende = Environment.TickCount64 + 2000;
        // CheckTypedWindowEvent takes only the SelectionNotify for the helper window and leaves
        // other events queued for Bereit.
        while (X11.CheckTypedWindowEvent(Display, _hilfsfenster, SelectionNotify, &e) == 0)
        {
            // The remaining time is recomputed on each pass, so wakeups for unrelated events do
            // not extend the 2 s limit.
            int rest = (int)(ende - Environment.TickCount64);
            if (rest <= 0) return null;
            var fd = new PollFd { Fd = Fd, Events = PollIn };
            Libc.Poll(&fd, 1, rest);
        }
        // Ohne Eigentuemer oder passendes Ziel meldet der Besitzer die Eigenschaft None (ICCCM 2.4).
        if (e.Auswahl.Eigenschaft == 0) return null;
        // Eigenschaft beim Lesen loeschen.
        nuint typ, anzahl, nachfolgend;
        int format;
        byte* daten;
        // The length is given in 32-bit units, so MaxZwischenablage / 4 requests at most 262144
        // bytes; delete = 1 removes the property after reading.
        if (X11.GetWindowProperty(Display, _hilfsfenster, _auswahlEigenschaft, 0,
                MaxZwischenablage / 4, 1, 0, &typ, &format, &anzahl, &nachfolgend,
                &daten) != 0
            || daten == null) return null;
        try
        {
            // Stueckweise Uebertragung (INCR) wird nicht unterstuetzt; nur 8-Bit-Text.
            if (typ == _incr || format != 8) return null;
            // The byte count is capped at MaxZwischenablage, and KuerzeUtf8 then trims a cut-off
            // multibyte sequence at the end.
            ReadOnlySpan<byte> roh = new(daten, (int)Math.Min(anzahl, MaxZwischenablage));
            return Textumwandlung.AusUtf8(roh[..LinuxText.KuerzeUtf8(roh, MaxZwischenablage)],
                MaxZeichen);
        }
        finally { X11.Free(daten); }
    }

    /// <summary>Ablage anbieten, nur Text.</summary>
    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        X11.SetSelectionOwner(Display, _clipboard, _hilfsfenster, 0);
        // Ownership is checked after the request, because another client can hold or take the
        // selection and SetSelectionOwner reports no failure.
        if (X11.GetSelectionOwner(Display, _clipboard) != _hilfsfenster) return false;
        _eigenerText = LinuxText.KuerzeZeichen(new string(text), MaxZeichen);
        return true;
    }

    public void Dispose()
    {
        // Fenster selbst raeumen, solange ihre Handles noch gueltig sind.
        foreach (X11Fenster fenster in new List<X11Fenster>(_fenster.Values)) fenster.Dispose();
        if (Eingabemethode != 0) X11.CloseIM(Eingabemethode);
        Zeiger.Dispose();
        X11.DestroyWindow(Display, _hilfsfenster);
        // The display is closed only after the input method, cursors and helper window have been
        // freed, since they all need the open connection.
        X11.CloseDisplay(Display);
        EntferneBehandler();
    }

    /// <summary>X-Fehler werden nur gezaehlt, statt den Prozess zu beenden.</summary>
    [UnmanagedCallersOnly]
    private static int Fehlerbehandler(nint display, nint fehler)
    {
        X11Fehler.Zaehle();
        return 0;
    }

    /// <summary>Bei Verbindungsabbruch eine Meldung auf die Fehlerausgabe; danach endet der Prozess.</summary>
    [UnmanagedCallersOnly]
    private static int IoFehlerbehandler(nint display)
    {
        // Only a raw write to fd 2 is used, keeping managed allocation out of this unmanaged
        // callback.
        ReadOnlySpan<byte> meldung = "Wellavik.UI: Die Verbindung zum X-Server ist abgebrochen; der Prozess endet.\n"u8;
        fixed (byte* zeiger = meldung)
            Libc.Write(2, zeiger, (nuint)meldung.Length);
        // Xlib ends the process itself after this handler returns.
        return 0;
    }
}
