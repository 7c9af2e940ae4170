/*
 * Drives one Wayland toplevel window from the thread that created it. The constructor builds a
 * chain of protocol proxies: the surface, the xdg surface and the toplevel, plus an optional
 * decoration, viewport and fractional scale. It registers each with listener data from a GCHandle
 * to this instance, and the listener callbacks feed configure, frame and scale state back in.
 * Drawing runs on flags: FordereBildAn or a configure sets _angefordert, Takt raises BildTakt
 * while TaktFaellig holds, and ZeigeBereiche copies a finished pixel area into one of at most
 * three buffers, sends it and asks for a frame callback. An image that finds every buffer Belegt
 * sets _nachholen and is redelivered later from _letzte. Clipboard, text input and drag go to the
 * connection, and file choice, printing and eyedropper go to helpers created on first use; Dispose
 * tears all of this down once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Linux.Barriere;
using Wellavik.UI.Hosts.Linux.Portal;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Ein natives Wayland-Fenster auf der eigenen Taktung.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class WaylandFenster : IHostAblage, IHostZiehen, IHostWindow, IDisposable, IZwischenablage, IHostTexteingabe, IHostBarriere, IHostCursor, IDateiauswahl, IDruckdienst, IPipette
{
    /// <summary>Setzt den Maus-Zeiger über diesem Fenster.</summary>
    public void SetzeCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        // Throws InvalidOperationException on any thread other than the creating one, before any
        // state is read.
        PruefeThread();
        if (!_geschlossen)
        {
            // After closing, no pointer change is sent, but the argument and thread checks still
            // run.
            _verbindung.SetzeZeiger(this, cursor);
        }
    }

    /// <summary>Der gerade eingestellte Zeiger — ihn stellen beim Betreten neu ein.</summary>
    internal Cursor Zeiger { get; set; } = Cursors.Arrow;

    /// <summary>
    /// The tree currently registered with the accessibility service, kept so SetzeBarriere can
    /// remove it before registering a replacement.
    /// </summary>
    private Barrierebaum? _barriere;

    /// <summary>
    /// FreierPuffer never creates more than this many buffers; when all of them are Belegt, an
    /// image is dropped and owed.
    /// </summary>
    private const int MaxPuffer = 3;

    private readonly WaylandVerbindung _verbindung;
    /// <summary>
    /// Slots may be null; a slot is emptied when its buffer no longer matches the requested size
    /// and is not Belegt.
    /// </summary>
    private readonly WaylandPuffer?[] _puffer = new WaylandPuffer?[MaxPuffer];
    /// <summary>
    /// Outputs the surface currently overlaps; the integer scale is the largest among them.
    /// </summary>
    private readonly HashSet<IntPtr> _ausgaben = new();
    private readonly FingerSpeicher _finger = new();
    /// <summary>
    /// Captured at construction; PruefeThread compares the current thread against it.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Passed as listener data with every ProxyAddListener call; Dispose frees it as its very last
    /// step.
    /// </summary>
    private GCHandle _selbst;
    /// <summary>
    /// A value of 0 means not created: decoration, viewport and fractional scale are optional, and
    /// _rahmen is 0 while no frame callback is pending.
    /// </summary>
    private nint _xdgFlaeche, _toplevel, _dekoration, _ansicht, _fraktional, _rahmen;

    /// <summary>
    /// _konfiguriert marks the first acknowledged configure, _angefordert a requested frame,
    /// _nachholen an owed image, and _geschlossen that Dispose has run.
    /// </summary>
    private bool _konfiguriert, _angefordert, _nachholen, _geschlossen;
    private bool _fraktionalAktiv, _gesperrt, _aktiv, _maximiert;
    /// <summary>
    /// Values from the latest toplevel configure; they take effect only when Konfiguriert
    /// acknowledges the serial.
    /// </summary>
    private int _gewuenschtB, _gewuenschtH;
    private bool _gewuenschtMax, _gewuenschtAktiv, _gewuenschtVoll, _vollbild;
    /// <summary>
    /// The last area handed to ZeigeBereiche, stored even when it was not shown, so that Takt can
    /// redeliver it.
    /// </summary>
    private PixelFlaeche? _letzte;
    private Wellavik.UI.Controls.WindowState _zustand = Wellavik.UI.Controls.WindowState.Normal;

    /// <summary><see cref="IPipette"/> für dieses Fenster.</summary>
    private Fensterpipette? _pipette;

    /// <summary>Das Drucken dieses Fensters.</summary>
    private Fensterdruck? _druck;

    /// <summary>Die systemheiße Dateiauswahl dieses Fensters.</summary>
    private Fensterportal? _portal;

    /// <summary>
    /// Each proxy is created from the previous one (surface, then xdg surface, then toplevel), and
    /// each gets its listener right after creation.
    /// </summary>
    internal unsafe WaylandFenster(WaylandVerbindung verbindung, FensterOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        _verbindung = verbindung;
        _selbst = GCHandle.Alloc(this);
        nint selbst = GCHandle.ToIntPtr(_selbst);
        WaylandKern k = verbindung.Kern;
        WaylandProtokoll K = verbindung.Protokoll;
        Groesse = optionen.BegrenzteGroesse;
        // Input from Folge goes through Gib, so it obeys the lock and closed checks.
        Folge = new Kompositionsfolge(Gib);

        Flaeche = Wayland.Sende(verbindung.Compositor, 0, k.Surface,
            stackalloc WlArg[] { WlArg.Zeiger(0) });
        Wayland.ProxyAddListener(Flaeche, WaylandRueckrufe.Oberflaeche, selbst);

        _xdgFlaeche = Wayland.Sende(verbindung.WmBase, 2, K["xdg_surface"],
            stackalloc WlArg[] { WlArg.Zeiger(0), WlArg.Zeiger(Flaeche) });
        Wayland.ProxyAddListener(_xdgFlaeche, WaylandRueckrufe.XdgSurface, selbst);

        _toplevel = Wayland.Sende(_xdgFlaeche, 1, K["xdg_toplevel"],
            stackalloc WlArg[] { WlArg.Zeiger(0) });
        Wayland.ProxyAddListener(_toplevel, WaylandRueckrufe.Toplevel, selbst);
        SetzeTitel(optionen.Titel ?? "");
        // A fixed identifier string goes through the same length-limited text path as the title.
        SendeText(_toplevel, 3, "org.wellavik.ui");

        // Without a decoration manager on the connection, no decoration object is created and
        // _dekoration stays 0.
        if (verbindung.Dekorationen != 0)
        {
            _dekoration = Wayland.Sende(verbindung.Dekorationen,
                1, K["zxdg_toplevel_decoration_v1"],
                stackalloc WlArg[] { WlArg.Zeiger(0), WlArg.Zeiger(_toplevel) });
            Wayland.Sende(_dekoration, 1, null,
                stackalloc WlArg[] { WlArg.UInt(2) }); // serverseitig
        }
        // Viewport and fractional scale are created only as a pair; if either global is missing,
        // ZeigeBereiche falls back to an integer buffer scale.
        if (verbindung.Viewporter != 0 && verbindung.FraktionalVerwaltung != 0)
        {
            _ansicht = Wayland.Sende(verbindung.Viewporter, 1, K["wp_viewport"],
                stackalloc WlArg[] { WlArg.Zeiger(0), WlArg.Zeiger(Flaeche) });
            _fraktional = Wayland.Sende(verbindung.FraktionalVerwaltung, 1,
                K["wp_fractional_scale_v1"],
                stackalloc WlArg[] { WlArg.Zeiger(0), WlArg.Zeiger(Flaeche) });
            Wayland.ProxyAddListener(_fraktional, WaylandRueckrufe.Fraktional, selbst);
        }
    }

    public event Action<EingabeEreignis>? Eingabe;

    internal nint Flaeche { get; }

    internal Kompositionsfolge Folge { get; }

    public Size Groesse { get; private set; }

    /// <summary>Wie groß das Fenster aktuell steht.</summary>
    public Wellavik.UI.Controls.WindowState Zustand => _zustand;

    public event Action<FensterAenderung>? Geaendert;

    public double Skalierung { get; private set; } = 1;

    public event Action<long>? BildTakt;

    public event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <summary>Ob jetzt ein Takt fällig ist — wartet ein gesendeter Umriss noch, erst nach seinem Ereignis.</summary>
    internal bool TaktFaellig => (_angefordert || _nachholen) && _konfiguriert && _rahmen == 0 && !_geschlossen;

    /// <summary>
    /// Sends the same bare surface request that ZeigeBereiche sends last, with no buffer attached;
    /// nothing is sent once closed.
    /// </summary>
    public unsafe void Zeige()
    {
        PruefeThread();
        if (_geschlossen)
        {
            return;
        }
        Wayland.Sende(Flaeche, 6, null, default);
    }

    public void FordereBildAn()
    {
        PruefeThread();
        // Only sets a flag; BildTakt is raised later by Takt, once TaktFaellig holds.
        _angefordert = true;
    }

    public unsafe void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        PruefeThread();
        // Stored before any early return, so a skipped image can still be redelivered by Takt.
        _letzte = flaeche;
        // A zero-width or zero-height area is remembered but never sent.
        if (_geschlossen || flaeche.Breite == 0 || flaeche.Hoehe == 0)
        {
            return;
        }
        // Before the first acknowledged configure nothing is sent; the image is owed, and
        // Konfiguriert's request makes Takt deliver it.
        if (!_konfiguriert)
        {
            _nachholen = true;
            return;
        }

        WaylandPuffer? ziel = FreierPuffer(flaeche.Breite, flaeche.Hoehe);
        if (ziel is null)
        {
            // Alle Puffer halten Bilder für Wayland — das Bild ist verdrängt. Kein Stehenbleiben:
            // das Nachfass-Bild holt das Serien-Ende, sobald der Compositor einen Puffer wieder freigibt.
            foreach (WaylandPuffer? p in _puffer)
            {
                // FreierPuffer returns null only when every slot is filled and Belegt, so this
                // check guards only the nullable type.
                if (p is null)
                {
                    continue;
                }
                foreach (PixelRechteck r in geaendert)
                {
                    p.Schaden = Pixelkopie.Huelle(p.Schaden, r);
                }
            }
            // Takt later calls ZeigeBereiche again from _letzte with an empty change list, which
            // damages the whole buffer.
            _nachholen = true;
            return;
        }

        // Jeder von Wayland freigegebene Puffer bekommt den ganzen Schaden der seitdem erschienenen Bilder,
        // sonst bliebe alter Inhalt (~ Puffer-Anzahl) Bilder lang stehen.
        foreach (WaylandPuffer? p in _puffer)
        {
            // The target is skipped because Fuelle writes the current changes into it directly.
            if (p is not null && p != ziel)
            {
                foreach (PixelRechteck r in geaendert)
                {
                    p.Schaden = Pixelkopie.Huelle(p.Schaden, r);
                }
            }
        }
        // Belegt marks the buffer as handed over; FreierPuffer neither reuses nor disposes a
        // Belegt buffer.
        ziel.Fuelle(flaeche, geaendert);
        ziel.Belegt = true;
        _nachholen = false;

        // The buffer proxy is sent with offset 0,0, then each changed rectangle is sent in buffer
        // pixels.
        Wayland.Sende(Flaeche, 1, null,
            stackalloc WlArg[] { WlArg.Zeiger(ziel.Proxy), WlArg.Int(0), WlArg.Int(0) });
        foreach (PixelRechteck r in geaendert)
        {
            Wayland.Sende(Flaeche, 9, null,
                stackalloc WlArg[] { WlArg.Int(r.X), WlArg.Int(r.Y), WlArg.Int(r.Breite), WlArg.Int(r.Hoehe) });
        }
        // An empty change list means a full redraw: the whole buffer, for example 1920 by 1080,
        // goes out as one rectangle.
        if (geaendert.IsEmpty)
        {
            Wayland.Sende(Flaeche, 9, null,
                stackalloc WlArg[] { WlArg.Int(0), WlArg.Int(0), WlArg.Int(ziel.Breite), WlArg.Int(ziel.Hoehe) });
        }
        // Die Pufferfläche ist Puffergröße geteilt durch die Pufferskalierung — sonst bliebe der Rand.
        if (_fraktionalAktiv && _ansicht != 0)
        {
            // The viewport destination is the logical Groesse, rounded and at least 1; for
            // example, Groesse 800.4 by 600 gives 800 by 600, whatever the buffer's pixel size.
            Wayland.Sende(_ansicht, 2, null,
                stackalloc WlArg[] { WlArg.Int(Math.Max(1, (int)Math.Round(Groesse.Width))),
                    WlArg.Int(Math.Max(1, (int)Math.Round(Groesse.Height))) });
        }
        else
        {
            // Integer fallback: a Skalierung of 2.0 sends 2, and anything that truncates to 0
            // still sends 1.
            Wayland.Sende(Flaeche, 8, null,
                stackalloc WlArg[] { WlArg.Int(Math.Max(1, (int)Skalierung)) });
        }
        // The frame callback is requested before the closing request, and while _rahmen is nonzero
        // TaktFaellig stays false.
        FordereRahmen();
        Wayland.Sende(Flaeche, 6, null, default);
    }

    /// <summary>
    /// Works in three passes: dispose free buffers of the wrong size, reuse a free buffer of the
    /// right size, and otherwise create one in an empty slot. For example, after a resize from 800
    /// by 600 to 900 by 600 with one buffer Belegt, the free old buffers are disposed and a new 900
    /// by 600 buffer is made. The Belegt one stays until a later call finds it free.
    /// </summary>
    private WaylandPuffer? FreierPuffer(int breite, int hoehe)
    {
        for (int i = 0; i < MaxPuffer; i++)
        {
            WaylandPuffer? p = _puffer[i];
            if (p is not null && (p.Breite != breite || p.Hoehe != hoehe) && !p.Belegt)
            {
                p.Dispose();
                _puffer[i] = null;
            }
        }
        // Durchgehend belegt: null — der Renderer hält die Kopie, das Fenster fordert das Nachfass-Bild an.
        for (int i = 0; i < MaxPuffer; i++)
        {
            WaylandPuffer? p = _puffer[i];
            if (p is not null && !p.Belegt && p.Breite == breite && p.Hoehe == hoehe)
            {
                return p;
            }
        }
        for (int i = 0; i < MaxPuffer; i++)
        {
            if (_puffer[i] is null)
            {
                return _puffer[i] = new WaylandPuffer(_verbindung, breite, hoehe, false);
            }
        }
        return null;
    }

    /// <summary>Holt sich einen frischen Rahmenrückruf — einen alten Rückruf wiederzuverwenden ist ein Protokollfehler.</summary>
    private unsafe void FordereRahmen()
    {
        // At most one frame callback is outstanding at a time.
        if (_rahmen != 0)
        {
            return;
        }
        _rahmen = Wayland.Sende(Flaeche, 3,
            _verbindung.Kern.Callback, stackalloc WlArg[] { WlArg.Zeiger(0) });
        Wayland.ProxyAddListener(_rahmen, WaylandRueckrufe.Rueckruf, GCHandle.ToIntPtr(_selbst));
    }

    /// <summary>Ein Rahmenrückruf ist erschienen: darf ein Bild am Stück.</summary>
    internal void RahmenFertig(nint rueckruf)
    {
        // Every arriving callback is destroyed, but only the current one clears _rahmen, so a
        // stale one leaves the pending state intact.
        Wayland.ProxyDestroy(rueckruf);
        if (rueckruf == _rahmen)
        {
            _rahmen = 0;
        }
    }

    /// <summary>
    /// One tick: either redeliver an owed image when no new frame was requested, or raise BildTakt
    /// and then deliver whatever is still owed.
    /// </summary>
    internal unsafe void Takt(long jetzt)
    {
        // Ein Bild steht aus, aber kein neuer Rahmen der Besonderung kommt: trotzdem liefern.
        if (_nachholen && _letzte is { } l && !_angefordert)
        {
            // Returning here skips BildTakt for this tick; the empty change list damages the whole
            // buffer, so the image is complete whichever rectangles were lost.
            ZeigeBereiche(ReadOnlySpan<PixelRechteck>.Empty, l);
            return;
        }
        // Cleared before the event is raised, so a handler that calls FordereBildAn again keeps
        // its request for the next tick.
        _angefordert = false;
        BildTakt?.Invoke(jetzt);
        // _rahmen still being 0 means the handler did not get an image sent through ZeigeBereiche.
        if (_nachholen && _letzte is { } r && _rahmen == 0)
        {
            // Hat das Ereignis eben kein neues Bild eingereicht, den letzten Stand billig liefern.
            ZeigeBereiche(ReadOnlySpan<PixelRechteck>.Empty, r);
        }
        // Noch ein nötiges Bild d. h. der Compositor hat den letzten Umriss noch nicht bestätigt, und alle Puffer
        // liegen noch gesendet: ohne hier frisch zu fordern bliebe das Fenster auf dem vergriffenen Bild.
        if (_angefordert && _rahmen == 0 && !_geschlossen)
        {
            FordereRahmen();
            Wayland.Sende(Flaeche, 6, null, default);
        }
    }

    /// <summary>Eine Serie des Toplevel-Ereignisses: Ausmaße und Zustände.</summary>
    internal void ToplevelKonfiguriert(int breite, int hoehe, ReadOnlySpan<uint> zustaende)
    {
        // Only stored: each call overwrites the previous size and flags, so the last call before
        // Konfiguriert wins.
        _gewuenschtB = breite;
        _gewuenschtH = hoehe;
        _gewuenschtMax = _gewuenschtAktiv = _gewuenschtVoll = false;
        // The code treats 1 as maximized, 2 as fullscreen and 4 as active; any other value is
        // ignored.
        foreach (uint z in zustaende)
        {
            if (z == 1)
            {
                _gewuenschtMax = true;
            }
            else if (z == 2)
            {
                _gewuenschtVoll = true;
            }
            else if (z == 4)
            {
                _gewuenschtAktiv = true;
            }
        }
    }

    /// <summary>Das xdg_surface-Ereignis bestätigt die Serie — erst hier übernimmt das Fenster die Umrisse.</summary>
    internal unsafe void Konfiguriert(uint serie)
    {
        // The serial is acknowledged before any change is reported to listeners.
        Wayland.Sende(_xdgFlaeche, 4, null, stackalloc WlArg[] { WlArg.UInt(serie) });
        bool erstesMal = !_konfiguriert;
        _konfiguriert = true;
        // A width or height of 0 leaves Groesse unchanged; positive values get the same limiting
        // as FensterOptionen.
        if (_gewuenschtB > 0 && _gewuenschtH > 0)
        {
            Size g = new FensterOptionen("", _gewuenschtB, _gewuenschtH).BegrenzteGroesse;
            if (g != Groesse)
            {
                Groesse = g;
                Melde(FensterAenderungsArt.Groesse);
                _angefordert = true;
            }
        }
        // Computed from the old flags before they are overwritten.
        Wellavik.UI.Controls.WindowState vorher = WaylandZustand.ZustandAus(_maximiert, _vollbild);
        if (_gewuenschtMax != _maximiert || _gewuenschtVoll != _vollbild)
        {
            (_maximiert, _vollbild) = (_gewuenschtMax, _gewuenschtVoll);
            Wellavik.UI.Controls.WindowState neu = WaylandZustand.ZustandAus(_maximiert, _vollbild);
            // A locally minimized window reports even an unchanged state, so that Zustand leaves
            // Minimized.
            if (neu != vorher || _zustand == Wellavik.UI.Controls.WindowState.Minimized)
            {
                _zustand = neu;
                Melde(neu == Wellavik.UI.Controls.WindowState.Maximized ? FensterAenderungsArt.Maximiert
                    : neu == Wellavik.UI.Controls.WindowState.Fullscreen ? FensterAenderungsArt.Vollbild
                    : FensterAenderungsArt.Normal);
            }
        }
        if (_gewuenschtAktiv != _aktiv)
        {
            _aktiv = _gewuenschtAktiv;
            // Regaining focus ends local minimization: Zustand falls back to the state derived
            // from the flags and is reported before the focus change.
            if (_aktiv && _zustand == Wellavik.UI.Controls.WindowState.Minimized)
            {
                _zustand = WaylandZustand.ZustandAus(_maximiert, _vollbild);
                Melde(FensterAenderungsArt.Normal);
            }
            Melde(_aktiv ? FensterAenderungsArt.Fokus : FensterAenderungsArt.KeinFokus);
        }
        // The first image is requested only after size, scale and state from the first configure
        // are applied.
        if (erstesMal)
        {
            // Das erste Bild, sobald Größe, Skala und Ausgabe bekannt sind.
            _angefordert = true;
        }
    }

    /// <summary>Der Nutzer schließt das Fenster: fragen, ohne Einspruch zu.</summary>
    internal void SchliessenVerlangt()
    {
        CancelEventArgs frage = new();
        try
        {
            // If a handler throws, finally still disposes unless Cancel was set before the throw.
            SchliessenAngefragt?.Invoke(frage);
        }
        finally
        {
            if (!frage.Cancel)
            {
                Dispose();
            }
        }
    }

    /// <summary>Die Skala des Fensters: die Fraktion, sonst die ganze Zahl der Ausgaben.</summary>
    internal void SetzeSkalierung(double skalierung, bool fraktional)
    {
        // Once a fractional value has arrived, integer updates from outputs are ignored for the
        // rest of the window's life.
        if (fraktional)
        {
            _fraktionalAktiv = true; // von hier an entscheidet die Fraktion, die Ganzzahl schweigt
        }
        else if (_fraktionalAktiv)
        {
            return;
        }
        // Limited before the comparison, so an out-of-range value that limits to the current scale
        // counts as no change.
        skalierung = Plattformmass.Begrenze(skalierung);
        if (skalierung == Skalierung)
        {
            return;
        }
        Skalierung = skalierung;
        Melde(FensterAenderungsArt.Skalierung);
        _angefordert = true;
    }

    internal void AusgabeBetreten(nint ausgabe, bool betreten)
    {
        if (betreten)
        {
            // The set keeps one entry per output, so a repeated enter changes nothing; the scale
            // is recomputed either way.
            _ausgaben.Add(ausgabe);
        }
        else
        {
            _ausgaben.Remove(ausgabe);
        }
        AusgabenGeaendert();
    }

    /// <summary>Die Skala des Fensters folgt der höchsten der Ausgaben, auf denen es steht.</summary>
    internal void AusgabenGeaendert()
    {
        // Starting at 1 means no outputs give integer scale 1; for example, outputs at 1 and 2
        // give 2.
        int hoechst = 1;
        foreach (IntPtr ausgabe in _ausgaben)
        {
            hoechst = Math.Max(hoechst, _verbindung.SkalierungVon(ausgabe));
        }
        SetzeSkalierung(LinuxMass.AusGanzzahl(hoechst), false);
    }

    /// <summary>
    /// Every report carries the current Groesse and Skalierung.
    /// </summary>
    private void Melde(FensterAenderungsArt art) => Geaendert?.Invoke(new FensterAenderung(art, Groesse, Skalierung));

    /// <summary>Das Ablageziel dieses Fensters.</summary>
    internal EingabeVerwaltung? Ablageziel { get; private set; }

    public void SetzeAblageziel(EingabeVerwaltung? ziel) => Ablageziel = ziel;

    /// <summary>Kann der Arbeitsplatz hier hinausziehen (ein Sitz mit Maus oder Berührung)?</summary>
    public bool KannZiehenHinaus => !_geschlossen && _verbindung.KannZiehen;

    public Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt)
    {
        ArgumentNullException.ThrowIfNull(daten);
        return _verbindung.ZieheHinaus(this, daten, erlaubt);
    }

    /// <summary>Gibt ein Ereignis auf dem UI-Thread weiter — gesperrt fällt es auf den Boden.</summary>
    internal void Gib(EingabeEreignis e)
    {
        // Locked or closed windows drop events; they are not queued.
        if (_gesperrt || _geschlossen)
        {
            return;
        }
        Eingabe?.Invoke(e);
    }

    /// <summary>Der letzte bekannte Ort eines Fingers — dort landet sein Loslassen, auch ohne frische Angabe.</summary>
    internal Point FingerLage(int id) => _finger.Lage(id);

    /// <summary>Merkt sich einen Fingerort nebenher, ohne ein Ereignis zu geben.</summary>
    internal void MerkeFinger(int id, Point lage) => _finger.Merke(id, lage);

    internal void VergissFinger(int id) => _finger.Vergiss(id);

    internal void LeereFinger() => _finger.Leere();

    // --- IHostWindow -------------------------------------------------------------------------------

    public void SetzeTitel(string titel)
    {
        PruefeThread();
        if (_geschlossen)
        {
            return;
        }
        SendeText(_toplevel, 2, titel ?? "");
    }

    public void SetzeGroesse(Size groesse)
    {
        PruefeThread();
        // Limited the same way as in the constructor; a real change is reported and requests a
        // frame, so the next Takt draws at the new size.
        Size begrenzt = new FensterOptionen("", groesse.Width, groesse.Height).BegrenzteGroesse;
        if (_geschlossen || begrenzt == Groesse)
        {
            return;
        }
        Groesse = begrenzt;
        Melde(FensterAenderungsArt.Groesse);
        _angefordert = true;
    }

    // --- Zustand, Besitzer, Sperre und Texteingabe -------------------------------------------------

    /// <summary>Größe, Lage und Vollbild dürfen nur von hier aus angefordert werden.</summary>
    public unsafe void SetzeZustand(Wellavik.UI.Controls.WindowState zustand)
    {
        PruefeThread();
        if (_geschlossen)
        {
            return;
        }
        // Anfragen yields request numbers for the target state; request 11 is sent with one zero
        // pointer argument, and every other one is sent with no arguments.
        foreach (uint anfrage in WaylandZustand.Anfragen(zustand, _vollbild))
        {
            WlArg ausgabe = WlArg.Zeiger(0);
            Wayland.Sende(_toplevel, anfrage, null,
                anfrage == 11 ? new ReadOnlySpan<WlArg>(in ausgabe) : default);
        }
        if (zustand == Wellavik.UI.Controls.WindowState.Minimized)
        {
            // Minimized is tracked locally and reported at once; Konfiguriert moves away from it
            // on a state change or on regaining focus.
            _zustand = Wellavik.UI.Controls.WindowState.Minimized;
            Melde(FensterAenderungsArt.Minimiert);
        }
    }

    public unsafe void SetzeBesitzer(IHostWindow besitzer)
    {
        PruefeThread();
        if (!_geschlossen)
        {
            // An owner that is null or not a WaylandFenster sends 0.
            Wayland.Sende(_toplevel, 1, null,
                stackalloc WlArg[] { WlArg.Zeiger(besitzer is WaylandFenster w ? w._toplevel : 0) });
        }
    }

    public void Sperre(bool gesperrt)
    {
        PruefeThread();
        // Affects only input: Gib drops events while this is set, and drawing continues.
        _gesperrt = gesperrt;
    }

    // --- Pipette und Drucken, erst auf Anfrage ----------------------------------------------------

    private Fensterpipette Pipettenweg => _pipette ??= new Fensterpipette(static () => "");

    /// <summary>
    /// Pipette, print and portal helpers are created on first use and disposed in Dispose only if
    /// they exist.
    /// </summary>
    bool IPipette.KannWaehlen => !_geschlossen && Pipettenweg.KannWaehlen;

    Task<Color?> IPipette.WaehleAsync(CancellationToken abbruch) => Pipettenweg.WaehleAsync(abbruch);

    private Fensterdruck Druckweg => _druck ??= new Fensterdruck(static () => "");

    bool IDruckdienst.KannDrucken => !_geschlossen && Druckweg.KannDrucken;

    Task<bool> IDruckdienst.DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch) =>
        Druckweg.DruckeAsync(auftrag, abbruch);

    // --- Die systemheiße Dateiauswahl ------------------------------------------------------------

    private Fensterportal Portalauswahl => _portal ??= new Fensterportal(static () => "");

    bool IDateiauswahl.KannOeffnen => Portalauswahl.KannOeffnen;

    bool IDateiauswahl.KannSpeichern => Portalauswahl.KannSpeichern;

    bool IDateiauswahl.KannOrdnerWaehlen => Portalauswahl.KannOrdnerWaehlen;

    Task<IReadOnlyList<Datei>> IDateiauswahl.OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.OeffneAsync(optionen, abbruch);

    Task<Datei?> IDateiauswahl.SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.SpeichereAsync(optionen, abbruch);

    Task<IReadOnlyList<Ordner>> IDateiauswahl.WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.WaehleOrdnerAsync(optionen, abbruch);

    public string? LeseText()
    {
        // Clipboard and text input belong to the shared connection; this window adds only the
        // thread check.
        PruefeThread();
        return _verbindung.LeseText();
    }

    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        PruefeThread();
        return _verbindung.SchreibeText(text);
    }

    public void SetzeTexteingabe(TexteingabeZustand zustand)
    {
        PruefeThread();
        _verbindung.SetzeTexteingabe(this, zustand);
    }

    /// <summary>Meldet den Barrierebaum dieses Fensters beim Barrieredienst an und den alten ab.</summary>
    public void SetzeBarriere(Barrierebaum? baum)
    {
        // The old tree is removed even when the same tree is passed again, so passing it again
        // re-registers it.
        if (_barriere is { } alt)
        {
            AtspiDienst.Aktuell?.Entferne(alt);
        }
        _barriere = baum;
        if (baum is not null)
        {
            // Scale is read through the delegate when it is called, so later scale changes are
            // seen; the offset is fixed at (0, 0).
            AtspiDienst.Aktuell?.Fuege(baum, () => Skalierung, static () => (0, 0));
        }
    }

    /// <summary>
    /// Marks the window closed first, then disposes helpers and accessibility, breaks off the
    /// Folge, frees buffers and the frame callback, destroys proxies, unregisters from the
    /// connection, reports Geschlossen and finally frees the handle.
    /// </summary>
    public void Dispose()
    {
        PruefeThread();
        if (_geschlossen)
        {
            return;
        }
        // Set first so that re-entrant calls from helper disposal or Geschlossen handlers return
        // early.
        _geschlossen = true;
        _portal?.Dispose();
        _druck?.Dispose();
        _pipette?.Dispose();
        SetzeBarriere(null);
        if (Folge.Aktiv)
        {
            Folge.Breche(Libc.Jetzt);
        }
        foreach (WaylandPuffer? p in _puffer)
        {
            p?.Dispose();
        }
        Array.Clear(_puffer);
        if (_rahmen != 0)
        {
            Wayland.ProxyDestroy(_rahmen);
        }
        // Die übrigen Proxys in umgekehrter Reihenfolge — der Proxy der Oberfläche geht zuletzt.
        Wayland.SendeZerstoerend(_fraktional, 0);
        Wayland.SendeZerstoerend(_ansicht, 0);
        Wayland.SendeZerstoerend(_dekoration, 0);
        Wayland.SendeZerstoerend(_toplevel, 0);
        Wayland.SendeZerstoerend(_xdgFlaeche, 0);
        Wayland.SendeZerstoerend(Flaeche, 0);
        // Zeroed so FordereRahmen and TaktFaellig see no pending callback and no live proxies.
        _rahmen = _fraktional = _ansicht = _dekoration = _toplevel = _xdgFlaeche = 0;
        _verbindung.Entferne(this);
        try
        {
            Melde(FensterAenderungsArt.Geschlossen);
        }
        finally
        {
            // Freed even if a Geschlossen handler throws; IsAllocated keeps the free from running
            // twice.
            if (_selbst.IsAllocated)
            {
                _selbst.Free();
            }
        }
    }

    private void PruefeThread()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Ein Fenster gehört dem Thread, der es erzeugt hat.");
        }
    }

    /// <summary>Sendet eine Zeichenkettenanfrage- den Text muss niemand anders freigeben.</summary>
    private static unsafe void SendeText(nint proxy, uint opcode, string text)
    {
        // A missing proxy makes this a no-op.
        if (proxy == 0)
        {
            return;
        }
        // Text is cut by KuerzeZeichen with the limit 4096, converted to UTF-8 in unmanaged
        // memory, and freed in finally even if sending throws.
        nint ptr = Marshal.StringToCoTaskMemUTF8(LinuxText.KuerzeZeichen(text, 4096));
        try
        {
            Wayland.Sende(proxy, opcode, null, stackalloc WlArg[] { WlArg.Zeiger(ptr) });
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptr);
        }
    }
}
