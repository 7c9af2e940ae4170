using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Linux.Barriere;
using Wellavik.UI.Hosts.Linux.Portal;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Ein Fenster auf einem X11-Server: erzeugt, aber erst abgebildet, wenn man es zeigt.
/// Es gehört dem Thread, der es erzeugt hat.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class X11Fenster : IHostAblage, IHostLage, IHostWindow, IDisposable, IZwischenablage,
    IHostTexteingabe, IHostBarriere, IHostCursor,
    IDateiauswahl, IDruckdienst, IPipette, IHostZiehen
{
    /// <summary>Die Flanken, die ein Fenster sich erbittet (Expose, Tasten, Knöpfe, Bewegung, Ein- und Austritt, Struktur, Fokus, Eigenschaften).</summary>
    private const nint Ereignisse = 6455423;

    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly X11Verbindung _v;
    private readonly nint _display;
    private readonly nint _gc;

    /// <summary>0 ohne Eingabemethode.</summary>
    private readonly nint _ic;
    private readonly bool[] _gedrueckt = new bool[256];

    private nint _bild;
    private int _bildB, _bildH;
    /// <summary>Im festen Speicher: das Serverbild behält die Stelle des Abschnitts über alle Bilder hinweg.</summary>
    private readonly XShmSegment[] _segment = GC.AllocateArray<XShmSegment>(1, pinned: true);
    private bool _shmBild;
    private bool _sichtbar, _geschlossen, _gesperrt, _angefordert;
    private int _pixelB, _pixelH;
    private ZeigerTasten _tasten;
    private Point _zeiger;
    private PixelFlaeche? _letzte;
    private WindowState _zustand;
    private WindowState _gewuenscht;
    private Fensterpipette? _pipette;
    private Fensterdruck? _druck;
    private Fensterportal? _portal;
    private Point? _gemeldeteLage;

    /// <summary>Der Barrierebaum, der an diesem Fenster hängt.</summary>
    private Barrierebaum? _barriere;
    private Hinaus? _hinaus;
    private EingabeVerwaltung? _ablageziel;
    private nuint _xdndQuelle;
    private int _xdndFassung;
    private DataObject? _xdndDaten;
    private bool _xdndGemeldet;
    private DragDropEffects _xdndLetzte;
    private nuint[] _xdndTypen = [];

    /// <summary>Der Zeitpunkt des letzten Bildes.</summary>
    internal long LetzterTakt { get; private set; } = long.MinValue;

    internal unsafe X11Fenster(X11Verbindung verbindung, FensterOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        _v = verbindung;
        _display = verbindung.Display;
        Skalierung = verbindung.Skalierung;
        Groesse = optionen.BegrenzteGroesse;
        (_pixelB, _pixelH) = Plattformmass.InPixel(Groesse, Skalierung);

        Fenster = X11.CreateSimpleWindow(_display, verbindung.Wurzel, 0, 0,
            (uint)_pixelB, (uint)_pixelH, 0, 0, (nuint)0xffffff);
        if (Fenster == 0) throw new InvalidOperationException("XCreateSimpleWindow ist gescheitert.");

        X11.SelectInput(_display, Fenster, Ereignisse);
        var protokoll = verbindung.WmLoeschen;
        X11.SetWMProtocols(_display, Fenster, &protokoll, 1);
        _gc = X11.CreateGC(_display, Fenster, 0, 0);
        _ic = ErzeugeEingabekontext(verbindung.Eingabemethode, Fenster);
        Folge = new Wellavik.UI.Hosts.Plattform.Kompositionsfolge(Gib);
        SetzeTitel(optionen.Titel ?? "");
        MeldeXdndAn();

        if (!optionen.ImTaskleiste) MeldeWerkzeugfensterAn();
    }

    /// <summary>Erzeugt den Eingabekontext; ohne Methode des Betriebssystems 0.</summary>
    private static unsafe nint ErzeugeEingabekontext(nint im, nuint fenster)
    {
        if (im == 0) return 0;
        ReadOnlySpan<byte> stil = "inputStyle\0"u8;
        ReadOnlySpan<byte> fenster0 = "clientWindow\0"u8;
        ReadOnlySpan<byte> fokus = "focusWindow\0"u8;
        fixed (byte* s = stil) fixed (byte* c = fenster0) fixed (byte* f = fokus)
        { return X11.CreateIC(im, s, 1032 /* XIMPreeditNothing | XIMStatusNothing */, c, fenster, f, fenster, 0); }
    }

    internal nuint Fenster { get; }
    internal Kompositionsfolge Folge { get; }

    /// <summary>Ob ein Fenster seine Stunde wünscht und auch bekommen kann.</summary>
    internal bool TaktAngefordert => _angefordert && _sichtbar && !_geschlossen;

    /// <inheritdoc />
    public double Skalierung { get; }

    /// <inheritdoc />
    public Size Groesse { get; private set; }

    /// <inheritdoc />
    public WindowState Zustand => _sichtbar ? _zustand : _gewuenscht;

    /// <inheritdoc />
    public event Action<EingabeEreignis>? Eingabe;

    /// <inheritdoc />
    public event Action<FensterAenderung>? Geaendert;

    /// <inheritdoc />
    public event Action<long>? BildTakt;

    /// <inheritdoc />
    public event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <inheritdoc />
    public void Zeige()
    {
        PruefeThread();
        if (_geschlossen || _sichtbar) return;
        X11.MapWindow(_display, Fenster);
        _sichtbar = true;
        _angefordert = true;
        if (_gewuenscht is WindowState.Fullscreen or WindowState.Maximized) SendeZustand(_gewuenscht);
        else if (_gewuenscht == WindowState.Minimized) X11.IconifyWindow(_display, Fenster, _v.Bildschirm);
    }

    /// <inheritdoc />
    public void FordereBildAn()
    {
        PruefeThread();
        _angefordert = true;
    }

    /// <summary>Führt die Stunde dieses Fensters aus.</summary>
    internal void Takt(long jetzt)
    {
        _angefordert = false;
        LetzterTakt = jetzt;
        BildTakt?.Invoke(jetzt);
    }

    /// <inheritdoc />
    public void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        PruefeThread();
        _letzte = flaeche;
        if (_geschlossen || !_sichtbar) return;
        foreach (var r in geaendert) Blitte(flaeche, r);
        // Ein geteiltes Bild liest der X-Server erst später; Sync wartet darauf, bevor es wieder beschrieben wird.
        if (_shmBild) X11.Sync(_display, 0);
        else X11.Flush(_display);
    }

    private unsafe void Blitte(PixelFlaeche flaeche, PixelRechteck r)
    {
        r = r.Schnitt(flaeche.Gesamt);
        if (r.IstLeer || !Bild(flaeche.Breite, flaeche.Hoehe)) return;
        if (_shmBild)
        {
            // Über die Speicherstelle des Serverbildes selbst — kein Zeiger in den verwalteten Heap.
            Wellavik.UI.Hosts.Plattform.Pixelkopie.Kopiere(flaeche, r,
                new Span<uint>((void*)_segment[0].Adresse, _bildB * _bildH), _bildB, _bildH, false);
            X11.ShmPutImage(_display, Fenster, _gc, _bild, r.X, r.Y, r.X, r.Y,
                (uint)r.Breite, (uint)r.Hoehe, 0);
        }
        else
        {
            fixed (uint* quelle = flaeche.Pixel)
            {
                // The plain image has no buffer of its own: its data pointer is aimed at the
                // pinned managed pixels only for the length of this call and cleared before the
                // pin ends, so Xlib never keeps a pointer into the managed heap.
                Marshal.WriteIntPtr(_bild, 16 /* data */, (nint)quelle);
                X11.PutImage(_display, Fenster, _gc, _bild, r.X, r.Y, r.X, r.Y,
                    (uint)r.Breite, (uint)r.Hoehe);
                Marshal.WriteIntPtr(_bild, 16, 0);
            }
        }
    }

    /// <summary>Stellt das Serverbild auf die Größe der Fläche ein, wenn es noch nicht stimmt.</summary>
    private bool Bild(int breite, int hoehe)
    {
        if (_bild != 0 && _bildB == breite && _bildH == hoehe) return true;
        GibBildFrei();
        // Any size change throws away the old image first; shared memory is tried before the plain
        // image and is skipped once it has been switched off.
        if (_v.Shm && ErzeugeShmBild(breite, hoehe)) return true;
        // Data is 0 here; the pixel buffer is attached in Blitte for each call, with a row stride
        // of breite × 4 bytes.
        _bild = X11.CreateImage(_display, _v.Visual, (uint)_v.Tiefe, X11.ZPixmap, 0, 0,
            (uint)breite, (uint)hoehe, 32, breite * 4);
        if (_bild == 0) return false;
        _bildB = breite;
        _bildH = hoehe;
        return true;
    }

    /// <summary>Richtet ein geteiltes Bild ein: Segment, Anmeldung beim Server, Freigabe der Speicherstelle. <see langword="false"/>, wenn einer der Schritte scheitert.</summary>
    /// <remarks>
    /// Lehnt der X-Server das Anhängen ab, erkennt das <c>X11Fehler</c>; dann wird auf gewöhnliche Bilder zurückgefallen.
    /// </remarks>
    private unsafe bool ErzeugeShmBild(int breite, int hoehe)
    {
        bool Rueckfall()
        {
            // This frees only the image structure; its data pointer is still 0 at every path into
            // here, so no foreign buffer is released.
            if (_bild != 0) X11.Free((void*)_bild);
            _bild = 0;
            // Geteilter Speicher bleibt für diese Verbindung abgeschaltet.
            _v.ShmAus();
            return false;
        }
        fixed (XShmSegment* s = &_segment[0])
        {
            _bild = X11.ShmCreateImage(_display, _v.Visual, (uint)_v.Tiefe, X11.ZPixmap, 0, s, (uint)breite, (uint)hoehe);
            if (_bild == 0) return Rueckfall();
            // The segment is sized breite × hoehe × 4 bytes for 32-bit pixels, e.g. 800 × 600
            // gives 1,920,000 bytes; 0600 lets only the owner read and write it.
            s->Kennung = Libc.Shmget(Libc.IpcPrivate, (nuint)breite * (nuint)hoehe * 4, Libc.IpcCreat | 0x180 /* 0600 */);
            if (s->Kennung < 0) return Rueckfall();
            s->Adresse = Libc.Shmat(s->Kennung, 0, 0);
            // Shmat signals failure with -1, not 0; the segment is marked for removal here because
            // nothing has attached to it yet.
            if (s->Adresse == new nint(-1)) { Libc.Shmctl(s->Kennung, Libc.IpcRmid, 0); return Rueckfall(); }
            Marshal.WriteIntPtr(_bild, 16 /* data */, s->Adresse);
            // The error mark is taken before the attach, and the Sync afterwards makes the server
            // answer, so any refusal is already recorded when Seit checks it.
            var mk = X11Fehler.Marke();
            X11.ShmAttach(_display, s);
            X11.Sync(_display, 0);
            // Zum Löschen vormerken: das Segment lebt, bis sich alle abgetrennt haben.
            Libc.Shmctl(s->Kennung, Libc.IpcRmid, 0);
            // Der X-Server kann das Anhängen ablehnen, etwa wenn er auf einem anderen Rechner läuft.
            if (X11Fehler.Seit(mk))
            {
                Libc.Shmdt(s->Adresse);
                Marshal.WriteIntPtr(_bild, 16, 0);
                s->Adresse = 0;
                return Rueckfall();
            }
        }
        _shmBild = true;
        _bildB = breite;
        _bildH = hoehe;
        return true;
    }

    /// <summary>Gibt das Serverbild und ein eventuell geteiltes Segment wieder frei; die Abtrennung geht vor der Freigabe der Speicherstelle.</summary>
    private unsafe void GibBildFrei()
    {
        if (_bild == 0) return;
        if (_shmBild)
        {
            // Detach and Sync go before Shmdt so the server lets go of the segment before the
            // local mapping disappears.
            fixed (XShmSegment* s = &_segment[0]) X11.ShmDetach(_display, s);
            X11.Sync(_display, 0);
            Libc.Shmdt(_segment[0].Adresse);
            _segment[0] = default;
        }
        // The buffer belongs to the shared segment or to the caller's pixels, so the data pointer
        // is cleared to stop Free from releasing memory the image does not own.
        Marshal.WriteIntPtr(_bild, 16, 0); // der Puffer gehört nicht dem Bild.
        X11.Free((void*)_bild);
        _bild = 0;
        _shmBild = false;
    }

    /// <summary>Verarbeitet ein Ereignis, das die Verbindung diesem Fenster zustellt.</summary>
    internal unsafe void Verarbeite(XEreignis* e, long jetzt)
    {
        switch (e->Typ)
        {
            case XK.KeyPress or XK.KeyRelease:
                Taste(&e->Taste, e->Typ == XK.KeyPress, jetzt);
                break;
            case XK.ButtonPress or XK.ButtonRelease:
                // Das Loslassen beendet eine Fahrt hinaus; gemeldet wird der Knopf trotzdem.
                if (e->Typ == XK.ButtonRelease && _hinaus is { } los) LasseLos(los, e->Taste.Zeit);
                Knopf(&e->Taste, e->Typ == XK.ButtonPress, jetzt);
                break;
            case XK.MotionNotify:
                _zeiger = Plattformmass.InEinheiten(e->Bewegung.X, e->Bewegung.Y, Skalierung);
                Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerbewegt, 1, ZeigerArt.Gebunden, _zeiger, _tasten,
                    ZeigerTasten.Keine, LinuxZeiger.ModifikatorenAusX11(e->Bewegung.Zustand), jetzt,
                    _tasten == ZeigerTasten.Keine ? 0f : 0.5f));
                if (_hinaus is { } h) Bewege(h, e->Bewegung.XWurzel, e->Bewegung.YWurzel, e->Bewegung.Zeit);
                break;
            case XK.LeaveNotify:
                Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerverloren, 1, ZeigerArt.Gebunden, _zeiger, _tasten,
                    ZeigerTasten.Keine, LinuxZeiger.ModifikatorenAusX11(e->Grenze.Zustand), jetzt, 0f));
                break;
            case XK.FocusIn:
                Melde(FensterAenderungsArt.Fokus);
                break;
            case XK.FocusOut:
                // Was beim Fokusverlust gehalten war, zählt beim nächsten Drücken nicht als Wiederholung.
                Array.Clear(_gedrueckt);
                Melde(FensterAenderungsArt.KeinFokus);
                break;
            case XK.Expose:
                // Erst das letzte Stück einer Folge zeichnet, und zwar das ganze letzte Bild.
                if (e->Freigelegt.Anzahl == 0 && _letzte is { } flaeche) ZeigeBereiche([flaeche.Gesamt], flaeche);
                break;
            case XK.ConfigureNotify:
                if (e->Konfiguration.Breite != _pixelB || e->Konfiguration.Hoehe != _pixelH)
                {
                    (_pixelB, _pixelH) = (e->Konfiguration.Breite, e->Konfiguration.Hoehe);
                    Groesse = new Size(_pixelB / Skalierung, _pixelH / Skalierung);
                    Melde(FensterAenderungsArt.Groesse);
                }
                _angefordert = true;
                PruefeLage();
                break;
            case XK.PropertyNotify:
                if (e->Eigenschaft.Atom == _v.NetWmState) LiesZustand();
                break;
            case X11.ClientMessage:
            {
                var n = &e->Nachricht;
                if (n->NachrichtenTyp == _v.WmProtokolle && (nuint)n->L0 == _v.WmLoeschen) FrageSchliessen();
                else if (n->NachrichtenTyp == _v.Xdnd.Status && _hinaus is { } s)
                {
                    (_, s.Annimmt, s.Aktion) = Xdnd.LiesStatus(n->L0, n->L1, n->L4);
                    s.WartetAufStatus = false;
                    // Die zurückgehaltene Lage geht jetzt hinaus.
                    if (s.Offen is { } o) { s.Offen = null; Bewege(s, o.X, o.Y, o.Zeit); }
                }
                else VerarbeiteXdnd(n, jetzt);
                break;
            }
            case X11.SelectionRequest:
                if (_hinaus is { } fahrt) BeantworteXdndAnfrage(&e->AuswahlAnfrage, fahrt);
                break;
            case X11.DestroyNotify:
                // Ein fremd zerstörtes Fenster gilt als geschlossen.
                _geschlossen = true;
                _v.Entferne(this);
                Melde(FensterAenderungsArt.Geschlossen);
                break;
        }
    }

    private unsafe void Taste(XTastenEreignis* t, bool gedrueckt, long jetzt)
    {
        // X key codes start at 8, so 8 maps to hardware code 0; smaller codes are clamped to 0.
        var hardware = t->Code >= 8 ? t->Code - 8 : 0;
        var mod = LinuxZeiger.ModifikatorenAusX11(t->Zustand);
        uint ks = (uint)X11.LookupKeysym(t, 0);
        // A press counts as a repeat when the same code is already held; codes of 256 and above
        // have no slot and are never seen as repeats.
        var wiederholt = gedrueckt && t->Code < 256 && _gedrueckt[t->Code];
        // Code 0 ist Text, den eine Eingabemethode zusammengesetzt hat: keine Taste, nur der Text.
        if (t->Code != 0)
        {
            if (t->Code < 256) _gedrueckt[t->Code] = gedrueckt;
            Gib(EingabeEreignis.Taste(gedrueckt, LinuxTasten.Taste(ks, hardware), mod, wiederholt, jetzt));
        }
        // Hat der Behandler das Fenster geschlossen, ist auch sein Eingabekontext fort.
        if (_geschlossen) return;

        // Texteingabe nur beim Drücken und ohne Steuerung, Alt oder Mod.
        if (!gedrueckt || (mod & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Logo)) != 0)
            return;

        int Schreibe(Span<byte> puffer, out bool ueberlauf)
        {
            ueberlauf = false;
            nuint zeichen;
            fixed (byte* p = &puffer.GetPinnableReference())
            {
                // Without an input context the plain Latin-1 lookup is used and no overflow can be
                // reported; LeseEingabe is told which path applies.
                if (_ic == 0) return X11.LookupString(t, p, puffer.Length, &zeichen, 0);
                int zustand;
                int n = X11.Utf8LookupString(_ic, t, p, puffer.Length, &zeichen, &zustand);
                // On overflow LeseEingabe can retry with a larger buffer; the returned count holds
                // no text in that case.
                ueberlauf = zustand == -1 /* XBufferOverflow */;
                return n;
            }
        }

        var text = LinuxText.LeseEingabe(Schreibe, _ic != 0);
        if (!string.IsNullOrEmpty(text)) Folge.Uebernimm(text, jetzt, mod);
    }

    private unsafe void Knopf(XTastenEreignis* k, bool gedrueckt, long jetzt)
    {
        var mod = LinuxZeiger.ModifikatorenAusX11(k->Zustand);
        _zeiger = Plattformmass.InEinheiten(k->X, k->Y, Skalierung);
        if (LinuxZeiger.RadAusX11(k->Code, out var dx, out var dy))
        {
            // Wheel buttons send a press and a release; only the press gives a wheel step, so one
            // notch is not counted twice.
            if (gedrueckt) Gib(EingabeEreignis.Rad(1, _zeiger, dx, dy, mod, jetzt));
            return;
        }

        var taste = LinuxZeiger.TasteAusX11(k->Code);
        // Buttons with no mapping are dropped silently.
        if (taste == 0) return;
        _tasten = LinuxZeiger.TastenNachX11(k->Zustand, k->Code, gedrueckt);
        Gib(EingabeEreignis.Zeiger(gedrueckt ? EingabeArt.Zeigergedrueckt : EingabeArt.Zeigerlosgelassen,
            1, ZeigerArt.Gebunden, _zeiger, _tasten, taste, mod, jetzt,
            _tasten == ZeigerTasten.Keine ? 0f : 0.5f));
    }

    /// <summary>Liest den Zustand, in den der Fenster-Verwalter das Fenster gerade gelegt hat.</summary>
    private unsafe void LiesZustand()
    {
        nuint typ, anzahl, rest;
        int form;
        byte* werte;
        if (X11.GetWindowProperty(_display, Fenster, _v.NetWmState, 0, 64, 0, X11.XaAtom,
                &typ, &form, &anzahl, &rest, &werte) != 0) return;
        WindowState neu;
        try
        {
            // Anything but a 32-bit atom list reads as Normal; the length is capped at the 64
            // atoms requested.
            neu = werte == null || form != 32 ? WindowState.Normal
                : X11Zustand.Aus(new ReadOnlySpan<nuint>(werte, (int)Math.Min(anzahl, 64)),
                    _v.NetMaxSenkrecht, _v.NetMaxWaagrecht, _v.NetVerborgen, _v.NetVollbild);
        }
        finally
        {
            // Xlib allocated the property data, so it is freed even when reading the state throws.
            if (werte != null) X11.Free(werte);
        }
        // Only real changes are reported, so repeated PropertyNotify events for the same state
        // stay silent.
        if (neu == _zustand) return;
        _zustand = neu;
        Melde(neu switch
        {
            WindowState.Fullscreen => FensterAenderungsArt.Vollbild,
            WindowState.Minimized => FensterAenderungsArt.Minimiert,
            WindowState.Maximized => FensterAenderungsArt.Maximiert,
            _ => FensterAenderungsArt.Normal,
        });
    }

    /// <summary>Das Fenster schließen ist eine Frage, keine Tatsache.</summary>
    private void FrageSchliessen()
    {
        var antwort = new CancelEventArgs();
        // Dispose runs in the finally block, so an exception from a handler still closes the
        // window unless a handler set Cancel before throwing.
        try { SchliessenAngefragt?.Invoke(antwort); }
        finally
        {
            if (!antwort.Cancel) Dispose();
        }
    }

    internal void Gib(EingabeEreignis e)
    {
        // Input is dropped while the window is locked or closed.
        if (_gesperrt || _geschlossen) return;
        Eingabe?.Invoke(e);
    }

    private void Melde(FensterAenderungsArt art) =>
        Geaendert?.Invoke(new FensterAenderung(art, Groesse, Skalierung));

    /// <inheritdoc />
    public unsafe void SetzeTitel(string titel)
    {
        PruefeThread();
        if (_geschlossen) return;
        titel ??= "";
        // Überlange Titel werden gekürzt.
        titel = LinuxText.KuerzeZeichen(titel, 4096);
        // WM_NAME in Latin-1 für ältere Verwalter, _NET_WM_NAME in UTF-8.
        X11.StoreName(_display, Fenster, System.Text.Encoding.Latin1.GetBytes(titel + "\0"));
        var utf8 = System.Text.Encoding.UTF8.GetBytes(titel);
        fixed (byte* p = utf8)
            X11.ChangeProperty(_display, Fenster, _v.NetWmName, _v.Utf8, 8, X11.PropModeReplace,
                p, utf8.Length);
    }

    /// <inheritdoc />
    public void SetzeGroesse(Size groesse)
    {
        PruefeThread();
        if (_geschlossen) return;
        // Going through FensterOptionen applies the same size limits that the constructor uses.
        var (b, h) = Plattformmass.InPixel(new FensterOptionen("", groesse.Width, groesse.Height).BegrenzteGroesse, Skalierung);
        X11.ResizeWindow(_display, Fenster, (uint)b, (uint)h);
    }

    /// <inheritdoc />
    public void SetzeZustand(WindowState zustand)
    {
        PruefeThread();
        // Values above Vollbild are not states this host can send, so they are ignored.
        if (_geschlossen || zustand > WindowState.Fullscreen) return;
        _gewuenscht = zustand;
        // While hidden, only the wish is stored; Zeige sends it once the window is mapped.
        if (!_sichtbar) return;
        if (zustand == WindowState.Minimized) X11.IconifyWindow(_display, Fenster, _v.Bildschirm);
        else
        {
            // Aus dem Symbol holt erst das erneute Abbilden das Fenster zurück (ICCCM 4.1.4).
            if (_zustand == WindowState.Minimized) X11.MapWindow(_display, Fenster);
            SendeZustand(zustand);
        }
    }

    /// <summary>Bittet den Verwalter über _NET_WM_STATE um den Zustand.</summary>
    private unsafe void SendeZustand(WindowState zustand)
    {
        foreach (var (name, setzen) in X11Zustand.Nachrichten(zustand))
        {
            XEreignis e = default;
            e.Nachricht = new XNachricht
            {
                Typ = X11.ClientMessage,
                Fenster = Fenster,
                NachrichtenTyp = _v.NetWmState,
                Format = 32,
                L0 = name,
                L1 = (nint)(setzen ? _v.NetVollbild : _v.NetMaxSenkrecht),
                L2 = (nint)(setzen ? 0 : _v.NetMaxWaagrecht),
                L3 = 1,
            };
            // _NET_WM_STATE requests go to the root window with redirect masks so the window
            // manager receives them.
            X11.SendEvent(_display, _v.Wurzel, 0 /*False*/,
                X11.SubstructureRedirectMask | X11.SubstructureNotifyMask, &e);
        }
    }

    /// <inheritdoc />
    public unsafe void SetzeBesitzer(IHostWindow? besitzer)
    {
        PruefeThread();
        if (!_geschlossen)
            X11.SetTransientForHint(_display, Fenster, besitzer is X11Fenster o ? o.Fenster : 0);
    }

    /// <inheritdoc />
    public void Sperre(bool gesperrt)
    {
        PruefeThread();
        _gesperrt = gesperrt;
    }

    /// <inheritdoc />
    public unsafe void Aktiviere()
    {
        PruefeThread();
        if (_geschlossen || !_sichtbar) return;
        XEreignis e = default;
        e.Nachricht = new XNachricht
        {
            Typ = X11.ClientMessage,
            Fenster = Fenster,
            NachrichtenTyp = _v.NetAktiv,
            Format = 32,
            L0 = 1, // Quelle: Anwendung
        };
        X11.SendEvent(_display, _v.Wurzel, 0 /*False*/,
            X11.SubstructureRedirectMask | X11.SubstructureNotifyMask, &e);
    }

    /// <summary>Die Pipette des Portals, an dieses Fenster gebunden.</summary>
    private Fensterpipette Pipettenweg =>
        _pipette ??= new Fensterpipette(() => "x11:" + Fenster.ToString("x", CultureInfo.InvariantCulture));

    bool IPipette.KannWaehlen => !_geschlossen && Pipettenweg.KannWaehlen;

    Task<Color?> IPipette.WaehleAsync(CancellationToken abbruch) => Pipettenweg.WaehleAsync(abbruch);

    /// <summary>Der Druckdienst des Portals, an dieses Fenster gebunden.</summary>
    private Fensterdruck Druckweg =>
        _druck ??= new Fensterdruck(() => "x11:" + Fenster.ToString("x", CultureInfo.InvariantCulture));

    bool IDruckdienst.KannDrucken => !_geschlossen && Druckweg.KannDrucken;

    Task<bool> IDruckdienst.DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch) =>
        Druckweg.DruckeAsync(auftrag, abbruch);

    /// <summary>Die Dateiauswahl des Portals, an dieses Fenster gebunden.</summary>
    private Fensterportal Portalauswahl =>
        _portal ??= new Fensterportal(() => "x11:" + Fenster.ToString("x", CultureInfo.InvariantCulture));

    bool IDateiauswahl.KannOeffnen => Portalauswahl.KannOeffnen;

    bool IDateiauswahl.KannSpeichern => Portalauswahl.KannSpeichern;

    bool IDateiauswahl.KannOrdnerWaehlen => Portalauswahl.KannOrdnerWaehlen;

    Task<IReadOnlyList<Datei>> IDateiauswahl.OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.OeffneAsync(optionen, abbruch);

    Task<Datei?> IDateiauswahl.SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.SpeichereAsync(optionen, abbruch);

    Task<IReadOnlyList<Ordner>> IDateiauswahl.WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch) =>
        Portalauswahl.WaehleOrdnerAsync(optionen, abbruch);

    /// <inheritdoc />
    public void Dispose()
    {
        PruefeThread();
        if (_geschlossen) return;
        _geschlossen = true;
        _portal?.Dispose();
        _druck?.Dispose();
        _pipette?.Dispose();
        // Eine laufende Fahrt hinaus endet ohne Wirkung, ein Baum verlässt den Barrieredienst.
        if (_hinaus is { } h) Beende(h, DragDropEffects.None, verlassen: true);
        SetzeBarriere(null);
        GibBildFrei();
        if (_ic != 0) X11.DestroyIC(_ic);
        X11.FreeGC(_display, _gc);
        X11.DestroyWindow(_display, Fenster);
        X11.Flush(_display);
        _v.Entferne(this);
        Melde(FensterAenderungsArt.Geschlossen);
    }

    /// <summary>Prüft, daß der Aufruf von dem Thread kommt, der das Fenster erzeugt hat.</summary>
    private void PruefeThread()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Ein Fenster gehört dem Thread, der es erzeugt hat.");
    }

    /// <inheritdoc />
    public Point Lage
    {
        get
        {
            // Ursprung is in pixels; dividing by the scale gives units, e.g. 300 px at scale 1.5
            // gives 200.
            var (x, y) = Ursprung();
            return new Point(x / Skalierung, y / Skalierung);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Die vom Verwalter gemeldeten Rahmenbreiten werden abgezogen, damit der Inhalt an der gewünschten Stelle liegt.
    /// </remarks>
    public void SetzeLage(Point lage)
    {
        PruefeThread();
        if (_geschlossen) return;
        var (mauerL, mauerO) = Rahmenbreiten();
        // Clamping to ±10⁷ px keeps the cast to int from overflowing on extreme input before the
        // frame width is subtracted.
        int x = (int)Math.Round(Math.Clamp(lage.X * Skalierung, -1e7, 1e7)) - mauerL;
        int y = (int)Math.Round(Math.Clamp(lage.Y * Skalierung, -1e7, 1e7)) - mauerO;
        X11.MoveWindow(_display, Fenster, x, y);
        X11.Flush(_display);
    }

    /// <summary>Meldet eine Verschiebung, sobald die Lage von der zuletzt gemeldeten abweicht.</summary>
    private void PruefeLage()
    {
        if (_geschlossen) return;
        var lage = Lage;
        if (_gemeldeteLage == lage) return;
        _gemeldeteLage = lage;
        Melde(FensterAenderungsArt.Verschoben);
    }

    /// <summary>Die Rahmenbreiten in Pixeln — links und oben. Null, wenn der Verwalter sie nicht meldet.</summary>
    private unsafe (int Links, int Oben) Rahmenbreiten()
    {
        nuint typ, n, rest;
        int frm;
        byte* p = null;
        if (X11.GetWindowProperty(_display, Fenster, _v.Atom("_NET_FRAME_EXTENTS"),
                0, 4, 0, X11.XaCardinal, &typ, &frm, &n, &rest, &p) != 0 || p == null)
            return (0, 0);
        try
        {
            if (frm != 32 || n < 4) return (0, 0);
            var v = (nint*)p; // l, r, o, u
            // _NET_FRAME_EXTENTS holds left, right, top and bottom; only left and top are used,
            // each clamped to 0..1000.
            return ((int)Math.Clamp(v[0], 0, 1000), (int)Math.Clamp(v[2], 0, 1000));
        }
        finally { X11.Free(p); }
    }

    /// <summary>Das Fenster als Werkzeug: nicht in der Taskleiste, nicht im Pager (<c>_NET_WM_WINDOW_TYPE_UTILITY</c>).</summary>
    private void MeldeWerkzeugfensterAn()
    {
        unsafe
        {
            var art = _v.Atom("_NET_WM_WINDOW_TYPE_UTILITY");
            X11.ChangeProperty(_display, Fenster, _v.Atom("_NET_WM_WINDOW_TYPE"), X11.XaAtom, 32, X11.PropModeReplace, &art, 1);
            nuint* merkmale = stackalloc nuint[] { _v.Atom("_NET_WM_STATE_SKIP_TASKBAR"), _v.Atom("_NET_WM_STATE_SKIP_PAGER") };
            X11.ChangeProperty(_display, Fenster, _v.Atom("_NET_WM_STATE"), X11.XaAtom, 32, X11.PropModeReplace, merkmale, 2);
        }
    }

    /// <summary>Das Fenster darf ziehen lassen.</summary>
    public bool KannZiehenHinaus => !_geschlossen;

    /// <summary>Die Daten der laufenden Fahrt, wenn die Quelle dieses Fenster ist.</summary>
    internal DataObject? EigeneZiehdaten(nuint quelle) => quelle == Fenster ? _hinaus?.Daten : null;

    /// <inheritdoc />
    /// <remarks>
    /// Das Fenster wird Eigentümer von <c>XdndSelection</c> und legt die angebotenen Formate in seine
    /// <c>XdndTypeList</c>; das Ziel holt die Daten mit <c>XConvertSelection</c>.
    /// </remarks>
    public unsafe Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt)
    {
        ArgumentNullException.ThrowIfNull(daten);
        PruefeThread();
        // Only one outgoing drag per window can run, because _hinaus holds its state.
        if (_hinaus != null) throw new InvalidOperationException("Es wird schon hinaus gezogen.");

        var xdnd = _v.Xdnd;
        nuint[] typen = Ziehformate.Angeboten(daten).Select(_v.Atom).ToArray();
        X11.SetSelectionOwner(_display, xdnd.Selection, Fenster, 0);
        // Die angebotenen Formate stehen in der eigenen XdndTypeList.
        fixed (nuint* tp = typen)
            X11.ChangeProperty(_display, Fenster, xdnd.TypeList, X11.XaAtom, 32,
                X11.PropModeReplace, tp, typen.Length);
        X11.Flush(_display);
        var fertig = new TaskCompletionSource<DragDropEffects>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only copy, move and link are kept from the allowed effects; other bits are dropped.
        _hinaus = new Hinaus(daten, erlaubt & (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link), typen, fertig);
        return fertig.Task;
    }

    private void Bewege(Hinaus h, int x, int y, nuint zeit)
    {
        var (ziel, fassung) = FindeXdndZiel(x, y);
        var xdnd = _v.Xdnd;
        if (ziel != h.Ziel)
        {
            // Changing target sends Leave to the old one and resets every per-target field,
            // including any position held back for later.
            if (h.Ziel != 0) SendeXdnd(h.Ziel, xdnd.Leave, (nint)Fenster);
            (h.Ziel, h.Fassung, h.Annimmt, h.Aktion, h.WartetAufStatus, h.Offen) =
                (ziel, fassung, false, 0, false, null);
            if (ziel == 0) return;
            var (l0, l1, l2, l3, l4) = Xdnd.Enter(Fenster, h.Typen);
            // The target gets the lower of its own version and 5 in the top byte of data.l[1]; bit
            // 0 still says whether more than three types are offered.
            SendeXdnd(ziel, xdnd.Enter, l0, (nint)((long)Math.Min(fassung, 5) << 24) | (l1 & 1), l2, l3, l4);
        }
        if (ziel == 0) return;
        // XDND sends no further Position until a Status has answered; only the newest position is
        // kept and sent later.
        if (h.WartetAufStatus) { h.Offen = (x, y, zeit); return; } // erst auf den Status warten, die Lage wird nachgeholt
        var (p0, p1, p2, p3, p4) = Xdnd.Position(Fenster, x, y, zeit, Xdnd.Aktion(xdnd, VorgeschlageneWirkung(h)));
        SendeXdnd(ziel, xdnd.Position, p0, p1, p2, p3, p4);
        h.WartetAufStatus = true;
    }

    /// <summary>Die vorgeschlagene Wirkung: Verschieben, wenn erlaubt, sonst Kopieren, sonst das Erlaubte.</summary>
    private static DragDropEffects VorgeschlageneWirkung(Hinaus h) =>
        (h.Erlaubt & DragDropEffects.Move) != 0 ? DragDropEffects.Move
        : (h.Erlaubt & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy
        : h.Erlaubt;

    private unsafe void LasseLos(Hinaus h, nuint zeit)
    {
        var xdnd = _v.Xdnd;
        if (h.Ziel == 0 || !h.Annimmt)
        {
            // A drop with no target, or on a target that refused, ends as None and sends Leave.
            Beende(h, DragDropEffects.None, verlassen: true);
            return;
        }
        SendeXdnd(h.Ziel, xdnd.Drop, (nint)Fenster, 0, (nint)zeit);
        // The wait for XdndFinished lasts at most two seconds; after that the last action the
        // target reported is taken as the result.
        var ende = Environment.TickCount64 + 2_000;
        XEreignis e;
        while (true)
        {
            // Erst die Anfragen des Ziels beantworten, sonst wartet es vergeblich auf die Daten.
            if (X11.CheckTypedWindowEvent(_display, Fenster, X11.SelectionRequest, &e) != 0)
            { BeantworteXdndAnfrage(&e.AuswahlAnfrage, h); continue; }
            if (X11.CheckTypedWindowEvent(_display, Fenster, X11.ClientMessage, &e) != 0)
            {
                // Other client messages that arrive during this wait are discarded.
                if (e.Nachricht.NachrichtenTyp != xdnd.Finished) continue;
                var (_, angenommen, aktion) = Xdnd.LiesFertig(e.Nachricht.L0, e.Nachricht.L1, e.Nachricht.L2, h.Fassung);
                // A target that accepts but names no action is given the action from its last
                // Status.
                var wirkung = angenommen ? Xdnd.Wirkung(xdnd, aktion != 0 ? aktion : h.Aktion) : 0;
                Beende(h, wirkung & h.Erlaubt, verlassen: false);
                return;
            }
            var rest = ende - Environment.TickCount64;
            if (rest <= 0) break;
            var polle = new PollFd { Fd = _v.Fd, Events = Libc.PollIn };
            // Each wait slice lasts at most 50 ms; Pending then reads new events from the socket
            // so the checks above can find them.
            Libc.Poll(&polle, 1, (int)Math.Min(rest, 50));
            X11.Pending(_display);
        }
        Beende(h, Xdnd.Wirkung(xdnd, h.Aktion) & h.Erlaubt, verlassen: false);
    }

    private void Beende(Hinaus h, DragDropEffects wirkung, bool verlassen)
    {
        if (verlassen && h.Ziel != 0) SendeXdnd(h.Ziel, _v.Xdnd.Leave, (nint)Fenster);
        _hinaus = null;
        h.Fertig.TrySetResult(wirkung);
    }

    /// <summary>Sucht unter der Zeigerstelle das erste Fenster, das XDND ab Fassung 3 versteht, samt dieser Fassung.</summary>
    private (nuint Ziel, int Fassung) FindeXdndZiel(int x, int y)
    {
        nuint fenster = _v.Wurzel;
        // The walk down the window tree stops after 16 levels and then gives no target.
        for (int flach = 0; flach < 16; flach++)
        {
            if (X11.TranslateCoordinates(_display, _v.Wurzel, fenster, x, y, out int lx, out int ly, out nuint kind) == 0
                || kind == 0) return (0, 0);
            fenster = kind;
            if (XdndFassung(fenster) is { } f && f >= 3) return (fenster, f);
        }
        return (0, 0);
    }

    /// <summary>Die in <c>XdndAware</c> angemeldete Fassung eines Fensters; <see langword="null"/>, wenn es nicht angemeldet ist.</summary>
    private unsafe int? XdndFassung(nuint fenster)
    {
        nuint typ, n, rest;
        int form;
        byte* daten;
        if (X11.GetWindowProperty(_display, fenster, _v.Xdnd.Aware, 0, 1, 0, X11.XaAtom,
                &typ, &form, &n, &rest, &daten) != 0 || daten == null) return null;
        // A version above 255 is capped at 255; a property with no items or not 32-bit counts as
        // not registered.
        try { return n > 0 && form == 32 ? (int)Math.Min(*(nuint*)daten, 255) : null; }
        finally { X11.Free(daten); }
    }

    /// <summary>Liefert dem Ziel einer laufenden Fahrt die angefragten Daten oder die Liste der Formate.</summary>
    private unsafe void BeantworteXdndAnfrage(XAuswahlAnfrage* anfrage, Hinaus h)
    {
        XEreignis n = default;
        n.Auswahl = new XAuswahl
        {
            Typ = X11.SelectionNotify,
            Anfrager = anfrage->Anfrager,
            Auswahl = anfrage->Auswahl,
            Ziel = anfrage->Ziel,
            Eigenschaft = anfrage->Eigenschaft == 0 ? anfrage->Ziel : anfrage->Eigenschaft, // ältere Anfrager melden die Eigenschaft nicht
            Zeit = anfrage->Zeit,
        };
        if (anfrage->Ziel == _v.Atom("TARGETS"))
            fixed (nuint* tp = h.Typen)
                X11.ChangeProperty(_display, anfrage->Anfrager, n.Auswahl.Eigenschaft, X11.XaAtom, 32, X11.PropModeReplace, tp, h.Typen.Length);
        else if (_v.AtomName(anfrage->Ziel) is { } form && Ziehformate.Inhalt(h.Daten, form) is { } wort)
            fixed (byte* p = wort)
                X11.ChangeProperty(_display, anfrage->Anfrager, n.Auswahl.Eigenschaft, anfrage->Ziel, 8, X11.PropModeReplace, p, Math.Min(wort.Length, 1 << 18));
        else n.Auswahl.Eigenschaft = 0;
        X11.SendEvent(_display, anfrage->Anfrager, 0, 0, &n);
        X11.Flush(_display);
    }

    /// <summary>Eine laufende Fahrt dieses Fensters.</summary>
    private sealed class Hinaus(DataObject daten, DragDropEffects erlaubt, nuint[] typen, TaskCompletionSource<DragDropEffects> fertig)
    {
        public readonly DataObject Daten = daten;
        public readonly DragDropEffects Erlaubt = erlaubt;
        public readonly nuint[] Typen = typen;
        public readonly TaskCompletionSource<DragDropEffects> Fertig = fertig;
        public nuint Ziel;
        public int Fassung;
        public bool WartetAufStatus, Annimmt;
        public nuint Aktion;
        public (int X, int Y, nuint Zeit)? Offen;
    }

    /// <summary>Die Eingabeverwaltung, die Ablagen auf diesem Fenster auswertet.</summary>
    public void SetzeAblageziel(EingabeVerwaltung ziel) => _ablageziel = ziel;

    /// <summary>Meldet das Fenster in <c>XdndAware</c> als Ziel der Fassung 5 an.</summary>
    private unsafe void MeldeXdndAn()
    {
        nuint fassung = 5;
        X11.ChangeProperty(_display, Fenster, _v.Xdnd.Aware, X11.XaAtom, 32,
            X11.PropModeReplace, &fassung, 1);
    }

    /// <summary>Verarbeitet eine XDND-Nachricht an dieses Fenster; <see langword="true"/>, wenn sie zu XDND gehört.</summary>
    private unsafe bool VerarbeiteXdnd(XNachricht* n, long jetzt)
    {
        var xdnd = _v.Xdnd;
        if (n->NachrichtenTyp == xdnd.Enter)
        {
            var (quelle, fassung, typisiert, angeboten) = Xdnd.LiesEnter(n->L0, n->L1, n->L2, n->L3, n->L4);
            // Sources below version 3 are still taken as XDND, so the message is used up, but no
            // session starts.
            if (fassung < 3) return true; // ältere Fassungen werden nicht beantwortet
            (_xdndQuelle, _xdndFassung, _xdndDaten, _xdndGemeldet) =
                (quelle, Math.Min(fassung, 5), null, false);
            // With more than three types the list is read from the source's XdndTypeList;
            // otherwise the up to three types in the message are used.
            _xdndTypen = typisiert ? Typliste(quelle) : angeboten;
            return true;
        }
        // Messages from a source other than the current one are still claimed when they are XDND
        // types, but otherwise ignored.
        if (n->L0 != (nint)_xdndQuelle || _xdndQuelle == 0)
            return n->NachrichtenTyp == xdnd.Position || n->NachrichtenTyp == xdnd.Leave
                || n->NachrichtenTyp == xdnd.Drop;

        if (n->NachrichtenTyp == xdnd.Position)
        {
            var (_, x, y, zeit, aktion) = Xdnd.LiesPosition(n->L0, n->L2, n->L3, n->L4);
            // The data is fetched once, on the first Position, with that event's time stamp.
            _xdndDaten ??= HoleXdndDaten(zeit); // einmal je Fahrt
            var erlaubt = MeldeXdnd(EingabeArt.Ablageziehen, x, y, Xdnd.Erlaubt(xdnd, aktion), jetzt);
            _xdndLetzte = erlaubt;
            var (s0, s1, s2, s3, s4) = Xdnd.Status(Fenster, erlaubt != 0, Xdnd.Aktion(xdnd, erlaubt));
            SendeXdnd(_xdndQuelle, xdnd.Status, s0, s1, s2, s3, s4);
            return true;
        }
        if (n->NachrichtenTyp == xdnd.Leave)
        {
            if (_xdndGemeldet)
                Gib(EingabeEreignis.Ablage(EingabeArt.Ablageverlassen, _zeiger, null, DragDropEffects.None, ModifierKeys.Keine, jetzt));
            _xdndQuelle = 0;
            return true;
        }
        if (n->NachrichtenTyp == xdnd.Drop)
        {
            var quelle = _xdndQuelle;
            // Time for the drop comes from data.l[2]; it is used only if no Position fetched the
            // data earlier.
            _xdndDaten ??= HoleXdndDaten(unchecked((nuint)n->L2));
            var wirkung = DragDropEffects.None;
            if (_xdndGemeldet)
            {
                Gib(EingabeEreignis.Ablage(EingabeArt.Ablegen, _zeiger, _xdndDaten,
                    Xdnd.Erlaubt(xdnd, Xdnd.Aktion(xdnd, _xdndLetzte)), ModifierKeys.Keine, jetzt));
                wirkung = _ablageziel?.AblageErgebnis ?? DragDropEffects.None;
            }
            _xdndQuelle = 0;
            // Finished is new in version 2, so older sources are not sent it.
            if (_xdndFassung >= 2)
            {
                var (f0, f1, f2) = Xdnd.Fertig(Fenster, wirkung != 0, Xdnd.Aktion(xdnd, wirkung));
                SendeXdnd(quelle, xdnd.Finished, f0, f1, f2, 0, 0);
            }
            return true;
        }
        return false;
    }

    /// <summary>Meldet ein Ziehereignis an der Zeigerstelle und gibt die vom Ablageziel gewählte Wirkung zurück.</summary>
    private DragDropEffects MeldeXdnd(EingabeArt art, int x, int y, DragDropEffects erlaubt, long jetzt)
    {
        X11.TranslateCoordinates(_display, _v.Wurzel, Fenster, x, y, out int lx, out int ly, out _);
        _zeiger = Plattformmass.InEinheiten(lx, ly, Skalierung);
        // The data goes only with the first event of a drag; later ones pass null.
        Gib(EingabeEreignis.Ablage(art, _zeiger, _xdndGemeldet ? null : _xdndDaten, erlaubt, ModifierKeys.Keine, jetzt));
        _xdndGemeldet = true;
        return (_ablageziel?.AblageWirkung ?? DragDropEffects.None) & erlaubt;
    }

    /// <summary>Liest die XdndTypeList der Quelle, höchstens 256 Einträge.</summary>
    private unsafe nuint[] Typliste(nuint quelle)
    {
        nuint typ, n, rest;
        int form;
        byte* wert;
        if (X11.GetWindowProperty(_display, quelle, _v.Xdnd.TypeList, 0, 256, 0, X11.XaAtom,
                &typ, &form, &n, &rest, &wert) != 0 || wert == null)
            return [];
        try
        {
            return form == 32
                ? new ReadOnlySpan<nuint>(wert, (int)Math.Min(n, 256)).ToArray()
                : [];
        }
        finally { X11.Free(wert); }
    }

    /// <summary>Holt die Daten der Fahrt aus der XdndSelection der Quelle; eine eigene Fahrt liefert ihre Daten direkt.</summary>
    private DataObject? HoleXdndDaten(nuint zeit)
    {
        // When the source is a window of this connection, its DataObject is used directly and no
        // selection is converted.
        if (_v.EigeneZiehdaten(_xdndQuelle) is { } eigen) return eigen; // ohne Umweg über den Server
        var verfuegbar = new Dictionary<string, nuint>(StringComparer.Ordinal);
        foreach (var typ in _xdndTypen) if (_v.AtomName(typ) is { } name) verfuegbar.TryAdd(name, typ);
        // Das beste angebotene Format zuerst; bei einer URI-Liste zusätzlich das beste andere Format.
        var wörter = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (Ziehformate.Bester(verfuegbar.Keys) is { } format)
        {
            if (LiesAuswahl(verfuegbar[format], zeit) is { } wort) wörter[format] = wort;
            if (format == "text/uri-list"
                && Ziehformate.Bester(verfuegbar.Keys.Where(n => n != "text/uri-list")) is { } klartext
                && LiesAuswahl(verfuegbar[klartext], zeit) is { } klar)
                wörter[klartext] = klar;
        }
        return Ziehformate.AusTypen(wörter);
    }

    /// <summary>Fordert die XdndSelection im angegebenen Format an und wartet höchstens eine Sekunde auf die Antwort.</summary>
    private unsafe byte[]? LiesAuswahl(nuint typ, nuint zeit)
    {
        var xdnd = _v.Xdnd;
        X11.ConvertSelection(_display, xdnd.Selection, typ, _v.XdndEigenschaft, Fenster, zeit);
        X11.Flush(_display);
        var ende = Environment.TickCount64 + 1_000;
        XEreignis e;
        while (X11.CheckTypedWindowEvent(_display, Fenster, X11.SelectionNotify, &e) == 0)
        {
            var rest = (int)(ende - Environment.TickCount64);
            // A missing answer within one second gives null, the same as a refused format.
            if (rest <= 0) return null;
            var polle = new PollFd { Fd = _v.Fd, Events = Libc.PollIn };
            Libc.Poll(&polle, 1, rest);
        }
        if (e.Auswahl.Eigenschaft == 0) return null; // der Eigentümer lehnt dieses Format ab
        nuint art, n, uebrig;
        int form;
        byte* wert;
        // Delete = 1 removes the property after reading, so the next conversion starts empty; 64 K
        // longs are requested and the result is capped at 256 KiB.
        if (X11.GetWindowProperty(_display, Fenster, _v.XdndEigenschaft, 0, 1 << 16, 1,
                0 /*AnyPropertyType*/, &art, &form, &n, &uebrig, &wert) != 0 || wert == null)
            return null;
        try { return form == 8 ? new ReadOnlySpan<byte>(wert, (int)Math.Min(n, 1 << 18)).ToArray() : null; }
        finally { X11.Free(wert); }
    }

    /// <summary>Schickt eine XDND-Nachricht an ein anderes Fenster.</summary>
    internal unsafe void SendeXdnd(nuint ziel, nuint typ, nint l0, nint l1 = 0, nint l2 = 0, nint l3 = 0, nint l4 = 0)
    {
        XEreignis e = default;
        e.Nachricht = new XNachricht { Typ = X11.ClientMessage, Fenster = ziel,
            NachrichtenTyp = typ, Format = 32, L0 = l0, L1 = l1, L2 = l2, L3 = l3, L4 = l4 };
        X11.SendEvent(_display, ziel, 0, 0, &e);
        X11.Flush(_display);
    }

    /// <inheritdoc />
    public void SetzeCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        PruefeThread();
        if (_geschlossen) return;
        Xcursor.DefineCursor(_display, Fenster, _v.Zeiger.Handle(cursor));
        X11.Flush(_display);
    }

    /// <inheritdoc />
    public string LeseText()
    {
        PruefeThread();
        return _v.LeseText(Fenster);
    }

    /// <inheritdoc />
    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        PruefeThread();
        return _v.SchreibeText(text);
    }

    /// <inheritdoc />
    public void SetzeTexteingabe(TexteingabeZustand zustand)
    {
        PruefeThread();
        if (_ic == 0) return;
        if (zustand.Aktiv && zustand.ImeErlaubt) X11.SetICFocus(_ic);
        else X11.UnsetICFocus(_ic);
    }

    /// <inheritdoc />
    public void SetzeBarriere(Barrierebaum? baum)
    {
        var alter = _barriere;
        // The old tree is removed before the new one is added, so the window is never listed
        // twice.
        if (alter != null) AtspiDienst.Aktuell?.Entferne(alter);
        _barriere = baum;
        if (baum != null) AtspiDienst.Aktuell?.Fuege(baum, () => Skalierung, Ursprung);
    }

    /// <summary>Die Lage der Fensterecke auf dem Bildschirm in Pixeln (0|0 nach Schließung).</summary>
    private (int X, int Y) Ursprung()
    {
        if (_geschlossen) return (0, 0);
        X11.TranslateCoordinates(_display, Fenster, _v.Wurzel, 0, 0, out int x, out int y, out _);
        return (x, y);
    }
}
