/*
 * Holds one client connection to a Wayland compositor and turns its events into toolkit input,
 * clipboard text and drag-and-drop for WaylandFenster windows. Verbinde connects and lets Global
 * bind the advertised globals. Nachbereiten then creates the data device, text input and cursor
 * surface, which all depend on the seat. The callbacks in WaylandRueckrufe reach this instance
 * through the GCHandle pointer Daten. An event loop calls Vorbereiten before waiting on Fd and
 * Bereit afterwards; Bereit reads and dispatches events, delivers key repeats and ticks due
 * windows. Clipboard and drag payloads travel through pipes whose write end is handed to the peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux;

#pragma warning disable CA1707 // C#-Schreibweise der Feldnamen
#pragma warning disable CA1805 // Null steht hier für „unbestimmt“ oder „nicht vorhanden“, kein Standardwert

/// <summary>Die Verbindung zum Wayland-Compositor: Globale, Eingabe, Zwischenablage, Ziehen und Texteingabe.</summary>
[SupportedOSPlatform("linux")]
internal sealed partial class WaylandVerbindung : ISchleifenQuelle, IDisposable
{
  /// <summary>
  /// Upper bound in bytes (4 MiB) for every clipboard or drag payload, whether read from a pipe or
  /// written to one.
  /// </summary>
  public const int MaxZwischenablage = 4 * 1024 * 1024;
  public Tastenwiederholung Wiederholung { get; } = new();
  public TextEingabeV3 TextZustand { get; } = new();
  private readonly nint _display, _registry;
  /// <summary>
  /// Pins this instance so that its IntPtr (Daten) can serve as listener user data; it is freed
  /// only at the very end of Dispose.
  /// </summary>
  private GCHandle _selbst;
  /// <summary>
  /// Set once the xkb library turns out to be missing; every later keymap is then ignored.
  /// </summary>
  private bool _ohneXkb;
  /// <summary>
  /// True between a successful prepare_read in Vorbereiten and the matching read or cancel in
  /// Bereit.
  /// </summary>
  private bool _leseVorbereitet;
  /// <summary>
  /// Version actually bound for wl_seat. It decides whether devices are released by request and
  /// whether axis events arrive grouped in frames.
  /// </summary>
  private uint _sitzVersion;
  private nint _zeiger, _tastatur, _beruehrung, _datengeraet, _auswahl, _eigeneQuelle;
  private nint _textEingabe, _cursorThema, _cursorFlaeche;
  /// <summary>
  /// Serial of the last pointer enter; every set_cursor request must carry it.
  /// </summary>
  private uint _zeigerSerie;
  /// <summary>
  /// Windows keyed by their wl_surface proxy, so the surface argument of an event maps back to a
  /// window; unknown surfaces map to null.
  /// </summary>
  private readonly Dictionary<nint, WaylandFenster> _fenster = [];
  /// <summary>
  /// Bound wl_output proxies with their integer scale factor, which is 1 until the output reports
  /// one.
  /// </summary>
  private readonly Dictionary<nint, int> _ausgaben = [];
  /// <summary>
  /// Tracked data offers with the MIME types announced for each. At most 16 offers and 64 types per
  /// offer are kept.
  /// </summary>
  private readonly Dictionary<nint, List<string>> _angebote = [];
  /// <summary>
  /// Touch point id mapped to the window the finger went down on; all later events of that id go to
  /// that window.
  /// </summary>
  private readonly Dictionary<int, WaylandFenster> _finger = [];
  private readonly WaylandGlobale _globale = new();
  /// <summary>
  /// Buffers for cursors that carry their own bitmap, cached per Cursor and trimmed in ZeigerPuffer
  /// once MaxZeigerBilder is reached.
  /// </summary>
  private readonly Dictionary<Cursor, WaylandPuffer> _zeigerBilder = [];
  /// <summary>
  /// Scratch list reused by Bereit so that no new list is allocated on each pass.
  /// </summary>
  private readonly List<WaylandFenster> _faellig = [];
  /// <summary>
  /// The cached buffer currently attached to the cursor surface, or null while a theme buffer is
  /// shown; trimming the cache spares it.
  /// </summary>
  private WaylandPuffer? _angehaengt;

  // Der Bildvorrat wächst mit jedem verschiedenen Zeiger, den der Gast setzt.
  internal const int MaxZeigerBilder = 8;
  /// <summary>
  /// Text of the selection this connection owns. It is written to readers of our own source and
  /// returned by LeseText without a pipe.
  /// </summary>
  private string? _eigenerText;

  /// <summary>Meldet, dass das letzte Fenster geschlossen wurde.</summary>
  public event Action? FensterGeschlossen;
  private WaylandFenster? _zeigerFenster, _tastaturFenster, _textFenster;
  private Point _zeigerLage;
  /// <summary>
  /// Pointer buttons currently held, kept up to date from press and release events.
  /// </summary>
  private ZeigerTasten _tasten;
  /// <summary>
  /// Axis sums within one pointer frame. Plain values and value120 steps are kept apart until
  /// ZeigerRahmen picks one of them.
  /// </summary>
  private double _pixelX, _pixelY, _rasteX, _rasteY;
  private bool _hat120;
  /// <summary>
  /// xkb context, keymap, state and compose state; each is 0 when not created or when xkb is
  /// unavailable.
  /// </summary>
  private nint _xkbKontext, _belegung, _xkbZustand, _compose;
  private ModifierKeys _mod;
  /// <summary>
  /// Text input state last requested and the window that requested it; WendeTexteingabeAn compares
  /// this window with the one holding text-input focus.
  /// </summary>
  private TexteingabeZustand _textWunsch;
  private WaylandFenster? _textWunschFenster;
  /// <summary>
  /// Whether enable has been sent and not yet followed by disable.
  /// </summary>
  private bool _textAktiv;

  // Ein hereingezogenes Angebot und die Quelle eines Ziehens hinaus.
  private nint _ziehAngebot;
  /// <summary>
  /// Serial of the drag enter; every accept request must repeat it.
  /// </summary>
  private uint _ziehSerie;
  private WaylandFenster? _ziehFenster;
  private DataObject? _ziehDaten;
  private string? _ziehTyp;
  private Point _ziehLage;
  /// <summary>
  /// Data source of a drag this connection started. While nonzero it also blocks a second drag, see
  /// KannZiehen.
  /// </summary>
  private nint _ziehQuelle;
  private DataObject? _ziehQuellDaten;
  private DragDropEffects _ziehErlaubt;
  private uint _ziehQuellAktion;
  /// <summary>
  /// Completed by BeendeZiehQuelle with the final effect of an outgoing drag.
  /// </summary>
  private TaskCompletionSource<DragDropEffects>? _ziehFertig;
  private WaylandFenster? _ziehQuellFenster;
  /// <summary>
  /// Source actions announced for each tracked offer, consulted by Erlaubt.
  /// </summary>
  private readonly Dictionary<nint, uint> _angebotAktionen = [];

  /// <summary>
  /// Only allocates the handle and asks for the registry; no global is bound until the compositor
  /// answers during the roundtrips in Verbinde.
  /// </summary>
  private unsafe WaylandVerbindung(nint display)
  {
    _display = display;
    Kern = new(); Protokoll = WaylandProtokoll.Gemeinsam(m => Kern.Adresse(m));
    // Allocated before the registry listener is added, because that listener receives Daten, which
    // is built from this handle.
    _selbst = GCHandle.Alloc(this);
    WlArg[] a = [WlArg.Zeiger(0)];
    // Opcode 1 of wl_display is get_registry; the single null pointer argument is the slot for the
    // new object id.
    _registry = Wayland.Sende(_display, 1, Kern.Registry, a, 0, 0);
    Wayland.ProxyAddListener(_registry, WaylandRueckrufe.Registry, Daten);
  }

  /// <summary>
  /// User data passed to every listener registered here, so the callbacks can find this instance
  /// again.
  /// </summary>
  public nint Daten => GCHandle.ToIntPtr(_selbst);
  public WaylandKern Kern { get; }
  public WaylandProtokoll Protokoll { get; }
  public nint Compositor { get; private set; }
  public nint Shm { get; private set; }
  public nint WmBase { get; private set; }
  public nint Dekorationen { get; private set; }
  public nint Viewporter { get; private set; }
  public nint FraktionalVerwaltung { get; private set; }
  public nint Sitz { get; private set; }
  public nint DatengeraetVerwaltung { get; private set; }
  public nint TextVerwaltung { get; private set; }
  /// <summary>
  /// A decoration manager being bound means server-side frames can be requested.
  /// </summary>
  public bool HatRahmen => Dekorationen != 0;
  public int Fd => Wayland.DisplayGetFd(_display);

  /// <summary>Verbindet und wartet die Bind-Welle ab. Null bei fehlendem Gerüst.</summary>
  public static WaylandVerbindung? Verbinde()
  {
    Bibliotheken.Richte();
    nint x = Wayland.DisplayConnect(null);
    // A null display means no compositor could be reached, and the caller gets null instead of an
    // exception.
    if (x == 0) { return null; }
    WaylandVerbindung? z = null;
    try
    {
      z = new(x);
      // The first roundtrip delivers the registry's globals, which Global binds. The second lets
      // the newly bound objects send their first events, such as seat capabilities and output
      // scale, before the instance is returned.
      Wayland.DisplayRoundtrip(x); Wayland.DisplayRoundtrip(x);
      // wl_compositor, wl_shm and xdg_wm_base are required. Every other global is optional and is
      // checked where it is used.
      if (z.Compositor == 0 || z.Shm == 0 || z.WmBase == 0) { z.Dispose(); return null; }
      // Runs only after both roundtrips, because the data device and text input are created per
      // seat and need Sitz to be bound.
      z.Nachbereiten();
      return z;
    }
    catch
    {
      // If the constructor never returned there is no instance to dispose, so the raw display is
      // disconnected directly.
      if (z is not null) { z.Dispose(); } else { Wayland.DisplayDisconnect(x); }
      throw;
    }
  }

  /// <summary>Bindet ein angekündigtes Globales in der höchsten gemeinsamen Version.</summary>
  public unsafe void Global(uint name, string schnittstelle, uint version)
  {
    // wl_registry.bind (opcode 0) takes the global name and, for a new id of no fixed type, the
    // interface name and version; the final null is the id slot.
    nint Binde(WlInterface* typ, uint gewollt)
    {
      uint v = WaylandProtokoll.BindeVersion(version, gewollt, (*typ).Version);
      WlArg[] a = [WlArg.UInt(name), WlArg.Zeiger((nint)(*typ).Name), WlArg.UInt(v), WlArg.Zeiger(0)];
      return Wayland.Sende(_registry, 0, typ, a, 0, v);
    }
    switch (schnittstelle)
    {
      case "wl_compositor": Compositor = Binde(Kern.Compositor, 4); break;
      case "wl_shm": Shm = Binde(Kern.Shm, 1); break;
      case "xdg_wm_base": WmBase = Binde(Protokoll["xdg_wm_base"], 1); Wayland.ProxyAddListener(WmBase, WaylandRueckrufe.WmBase, 0); break;
      case "zxdg_decoration_manager_v1": Dekorationen = Binde(Protokoll["zxdg_decoration_manager_v1"], 1); break;
      case "wp_viewporter":
        Viewporter = Binde(Protokoll["wp_viewporter"], 1); break;
      case "wp_fractional_scale_manager_v1":
        FraktionalVerwaltung = Binde(Protokoll["wp_fractional_scale_manager_v1"], 1); break;
      case "wl_data_device_manager": DatengeraetVerwaltung = Binde(Kern.DataDeviceManager, 3); break;
      case "zwp_text_input_manager_v3": TextVerwaltung = Binde(Protokoll["zwp_text_input_manager_v3"], 1); break;
      // Only the first seat is bound; any seat announced later matches no case and is ignored.
      case "wl_seat" when Sitz == 0:
        // The negotiated version is stored on its own because SitzFaehigkeiten and ZeigerAchse
        // branch on it.
        _sitzVersion = WaylandProtokoll.BindeVersion(version, 8, (*Kern.Seat).Version);
        // Seats and outputs are recorded in _globale, so that a later global_remove for their name
        // finds the proxy.
        Sitz = Binde(Kern.Seat, 8); _globale.Merke(name, schnittstelle, Sitz);
        Wayland.ProxyAddListener(Sitz, WaylandRueckrufe.Sitz, Daten);
        break;
      // At most 32 outputs are bound, and each starts with scale 1 in _ausgaben.
      case "wl_output" when _ausgaben.Count < 32:
        nint ausgabe = Binde(Kern.Output, 2); _ausgaben[ausgabe] = 1; _globale.Merke(name, schnittstelle, ausgabe);
        Wayland.ProxyAddListener(ausgabe, WaylandRueckrufe.Ausgabe, Daten); break;
    }
  }

  /// <summary>Räumt ab, was mit dem entfernten Objekt zusammenhing.</summary>
  public void GlobalEntfernt(uint name)
  {
    // Names that Global did not record, i.e. anything other than the seat and bound outputs, are
    // ignored.
    if (!_globale.Entferne(name, out string? schnittstelle, out nint reste)) { return; }
    if (schnittstelle == "wl_output")
    {
      _ausgaben.Remove(reste); Wayland.ProxyDestroy(reste);
      // Every window is notified through AusgabenGeaendert once the output's scale entry is gone.
      foreach (WaylandFenster f in _fenster.Values) { f.AusgabenGeaendert(); }
      return;
    }
    // Only the seat actually in use is torn down.
    if (schnittstelle != "wl_seat" || reste != Sitz) { return; }
    // Repeat is stopped and every active finger gets its cancel event before the devices are
    // destroyed.
    Wiederholung.Stoppe(); BeruehrungAbbruch();
    ReadOnlySpan<nint> geraete = [_zeiger, _tastatur, _beruehrung];
    foreach (nint d in geraete)
    { if (d != 0) { Wayland.ProxyDestroy(d); } }
    _zeiger = _tastatur = _beruehrung = 0; _zeigerFenster = _tastaturFenster = null;
    Wayland.ProxyDestroy(Sitz); Sitz = 0;
  }

  private unsafe void Nachbereiten()
  {
    // wl_data_device_manager.get_data_device (opcode 1) ties clipboard and drag handling to the
    // seat.
    if (DatengeraetVerwaltung != 0 && Sitz != 0)
    {
      WlArg[] a = [WlArg.Zeiger(0), WlArg.Zeiger(Sitz)];
      _datengeraet = Wayland.Sende(DatengeraetVerwaltung, 1, Kern.DataDevice, a);
      Wayland.ProxyAddListener(_datengeraet, WaylandRueckrufe.Datengeraet, Daten);
    }
    if (TextVerwaltung != 0 && Sitz != 0)
    {
      WlArg[] a = [WlArg.Zeiger(0), WlArg.Zeiger(Sitz)];
      // get_text_input (opcode 1) of the text input manager, which is likewise created per seat.
      _textEingabe = Wayland.Sende(TextVerwaltung, 1, Protokoll["zwp_text_input_v3"], a);
      Wayland.ProxyAddListener(_textEingabe, WaylandRueckrufe.TextEingabe, Daten);
    }

    // Das Thema kommt best-effort; ohne bleibt der Zeiger beim alten Symbol.
    try
    {
      // XCURSOR_SIZE is clamped into 8..256, and a missing or unparsable value gives 24; for
      // example "400" becomes 256.
      int groesse = int.TryParse(Environment.GetEnvironmentVariable("XCURSOR_SIZE"),
        out int g) ? Math.Clamp(g, 8, 256) : 24;
      // Only a missing cursor library is tolerated. The theme handle then stays 0, and ThemaBild
      // returns null.
      _cursorThema = Wayland.CursorThemeLoad(Environment.GetEnvironmentVariable("XCURSOR_THEME"),
        groesse, Shm);
    }
    catch (DllNotFoundException) { }
    // One surface (create_surface, opcode 0) is reused for every cursor image; ZeigeZeiger
    // attaches new buffers to it.
    if (Compositor != 0)
    { _cursorFlaeche = Wayland.Sende(Compositor, 0, Kern.Surface, [WlArg.Zeiger(0)]); }
  }

  /// <summary>Setzt den Zeiger eines Fensters; liegt der Zeiger gerade darüber, sofort.</summary>
  public void SetzeZeiger(WaylandFenster f, Cursor cursor)
  {
    f.Zeiger = cursor;
    // A window that does not hold the pointer only stores the cursor; ZeigerBetreten shows it on
    // the next enter.
    if (ReferenceEquals(_zeigerFenster, f)) { ZeigeZeiger(cursor); }
  }

  /// <summary>Das erste Bild des Themazeigers zur Art; sonst das des Pfeils.</summary>
  private unsafe WlCursorImage* ThemaBild(CursorArt art)
  {
    if (_cursorThema == 0) { return null; }
    // The names from LinuxCursor.Namen are tried in order. The first cursor with at least one
    // image wins, and only its first image is used.
    foreach (string name in LinuxCursor.Namen(art))
    {
      WlCursor* c = Wayland.CursorThemeGetCursor(_cursorThema, name);
      if (c is not null && (*c).AnzahlBilder > 0) { return *(WlCursorImage**)(*c).Bilder; }
    }
    // The fallback recurses at most once, because a missing arrow itself returns null.
    return art != CursorArt.Pfeil ? ThemaBild(CursorArt.Pfeil) : null;
  }

  private WaylandPuffer? ZeigerPuffer(Cursor cursor, BitmapSource bild)
  {
    // A cursor seen before reuses its buffer without copying the pixels again.
    if (_zeigerBilder.TryGetValue(cursor, out WaylandPuffer? p)) { return p; }

    // Der Vorrat wächst mit jedem verschiedenen Zeiger, den der Gast setzt; ein Bild
    // unter dem Zeiger gehört dem Compositor noch.
    if (_zeigerBilder.Count >= MaxZeigerBilder)
    {
      // Trimming disposes every cached buffer except the attached one, so at most one entry
      // remains afterwards. With 8 entries and one of them attached, 7 are disposed.
      foreach ((Cursor c, WaylandPuffer alt) in _zeigerBilder)
      {
        if (!ReferenceEquals(alt, _angehaengt)) { alt.Dispose(); _zeigerBilder.Remove(c); }
      }
    }
    // If creating the buffer throws InvalidOperationException, the result is null and ZeigeZeiger
    // keeps the previous cursor.
    try { p = new(this, bild.PixelWidth, bild.PixelHeight, true); }
    catch (InvalidOperationException) { return null; }
    LinuxCursor.Kopiere(bild, p.Pixel);
    return _zeigerBilder[cursor] = p;
  }

  /// <summary>Zeigt den Zeiger über dem Fenster: keinen, ein eigenes Bild oder das Themenbild zur Art.</summary>
  private unsafe void ZeigeZeiger(Cursor cursor)
  {
    if (_zeiger == 0) { return; }
    // Hidden with no bitmap becomes set_cursor with a null surface, which hides the pointer over
    // our surfaces.
    if (cursor.Art == CursorArt.Verborgen && cursor.Bild is null)
    {
      WlArg[] ohne = [WlArg.UInt(_zeigerSerie), WlArg.Zeiger(0), WlArg.Int(0), WlArg.Int(0)];
      Wayland.Sende(_zeiger, 0, null, ohne); Wayland.DisplayFlush(_display);
      return;
    }
    nint puffer; int hx, hy;
    if (cursor.Bild is { } bild)
    {
      if (ZeigerPuffer(cursor, bild) is not { } p) { return; }
      // The hotspot comes from the Cursor, and _angehaengt marks our buffer as in use.
      puffer = p.Proxy; hx = cursor.HotspotX; hy = cursor.HotspotY; _angehaengt = p;
    }
    else
    {
      WlCursorImage* b = ThemaBild(cursor.Art);
      if (b is null) { return; }
      // Theme buffers belong to the cursor library, so nothing is marked attached and the cache
      // may be trimmed freely.
      puffer = Wayland.CursorImageGetBuffer(b); hx = (int)(*b).HotspotX; hy = (int)(*b).HotspotY; _angehaengt = null;
    }
    // attach, damage_buffer, commit; then set_cursor with the enter serial.
    WlArg[] anhaengen = [WlArg.Zeiger(puffer), WlArg.Int(0), WlArg.Int(0)];
    Wayland.Sende(_cursorFlaeche, 1, null, anhaengen);
    // Damage of int.MaxValue in both dimensions covers the buffer whatever its size.
    WlArg[] schaden = [WlArg.Int(0), WlArg.Int(0), WlArg.Int(int.MaxValue), WlArg.Int(int.MaxValue)];
    Wayland.Sende(_cursorFlaeche, 9, null, schaden);
    Wayland.Sende(_cursorFlaeche, 6, null, default);
    // set_cursor is opcode 0 of wl_pointer; the hotspot is given relative to the image's top-left
    // corner.
    WlArg[] setzen = [WlArg.UInt(_zeigerSerie), WlArg.Zeiger(_cursorFlaeche), WlArg.Int(hx), WlArg.Int(hy)];
    Wayland.Sende(_zeiger, 0, null, setzen);
    // Flushed here so the change reaches the compositor without waiting for the next loop pass.
    Wayland.DisplayFlush(_display);
  }

  public WaylandFenster ErzeugeFenster(FensterOptionen optionen)
  {
    WaylandFenster f = new(this, optionen);
    // Registered under its surface, so that enter events naming that surface find the window.
    _fenster[f.Flaeche] = f; return f;
  }

  public void Entferne(WaylandFenster f)
  {
    _fenster.Remove(f.Flaeche);
    // Every focus and text-input reference to the window is dropped, so later events are not
    // delivered to a removed window.
    if (ReferenceEquals(_zeigerFenster, f)) { _zeigerFenster = null; }
    if (ReferenceEquals(_tastaturFenster, f)) { _tastaturFenster = null; }
    if (ReferenceEquals(_textFenster, f)) { _textFenster = null; }
    if (ReferenceEquals(_textWunschFenster, f)) { _textWunschFenster = null; }
    // Fingers still down on the window are forgotten without a cancel event.
    foreach (KeyValuePair<int, WaylandFenster> paar in _finger)
    {
      (int id, WaylandFenster v) = paar;
      if (ReferenceEquals(v, f)) { _finger.Remove(id); }
    }
    // Raised whenever a removal leaves no window registered.
    if (_fenster.Count == 0) { FensterGeschlossen?.Invoke(); }
  }

  public int AnzahlFenster => _fenster.Count;

  /// <summary>
  /// An unknown output counts as scale 1.
  /// </summary>
  public int SkalierungVon(nint ausgabe) => _ausgaben.TryGetValue(ausgabe, out int f) ? f : 1;
  public void AusgabeSkalierung(nint ausgabe, int faktor)
  {
    // Factors are kept in 1..16; a reported 0 is stored as 1, and 20 as 16.
    _ausgaben[ausgabe] = Math.Clamp(faktor, 1, 16);
    foreach (WaylandFenster f in _fenster.Values) { f.AusgabenGeaendert(); }
  }

  /// <summary>
  /// Returns the wait limit for the loop: 0 if some window's tick is due, -1 if no repeat is
  /// pending, otherwise the time until the next key repeat in the units of jetzt.
  /// </summary>
  public int Vorbereiten(long jetzt)
  {
    // Wartende Ereignisse abarbeiten, bis das Lesen vorbereitet ist; nach tausend
    // Versuchen ohne Erfolg bleibt es unvorbereitet.
    int ehern = 0;
    // prepare_read fails while events are still queued; dispatching them and retrying empties the
    // queue.
    while (Wayland.DisplayPrepareRead(_display) != 0)
    {
      Wayland.DisplayDispatchPending(_display);
      if (++ehern > 1000) { break; }
    }
    // After a break ehern is 1001, so the read stays unprepared and Bereit will neither read nor
    // cancel.
    _leseVorbereitet = ehern <= 1000;
    // Requests queued by the dispatched handlers are sent before the loop sleeps.
    Wayland.DisplayFlush(_display);
    // Faellig 1030 with jetzt 1000 gives 30, Faellig 990 gives 0, and no pending repeat
    // (long.MaxValue) gives -1.
    int
      maxRest =
        (Wiederholung.Faellig, jetzt) is (long.MaxValue, _) ? -1
        : (int)Math.Clamp(Wiederholung.Faellig - jetzt, 0, int.MaxValue);
    // A due tick overrides the repeat delay, so the loop does not sleep.
    foreach (WaylandFenster f in _fenster.Values) { if (f.TaktFaellig) { return 0; } }
    return maxRest;
  }

  /// <summary>
  /// Called after the wait, with lesbar telling whether Fd became readable.
  /// </summary>
  public void Bereit(bool lesbar, long jetzt)
  {
    // Each successful prepare_read must be answered by exactly one read_events or cancel_read. The
    // flag is cleared first so that a throw cannot lead to a second answer.
    if (_leseVorbereitet)
    {
      _leseVorbereitet = false;
      if (lesbar) { Wayland.DisplayReadEvents(_display); } else { Wayland.DisplayCancelRead(_display); }
    }
    // A negative result means the connection has a fatal error. Every window is disposed over a
    // copy, since disposing may change _fenster, before the exception is raised.
    if (Wayland.DisplayDispatchPending(_display) < 0)
    {
      int errno = Wayland.DisplayGetError(_display);
      foreach (WaylandFenster f in new List<WaylandFenster>(_fenster.Values)) { f.Dispose(); }
      throw new InvalidOperationException($"Die Wayland-Verbindung ist abgebrochen (errno {errno}).");
    }
    uint code = 0;
    // At most four repeats are delivered per pass, which bounds the catch-up after a long stall;
    // Nimm supplies the key code through code.
    for (int n = 0; n < 4 && Wiederholung.Nimm(jetzt, ref code); n++) { Taste(code, true, true, jetzt); }
    // Ein Takt kann Fenster schließen; darum erst sammeln, dann takten.
    _faellig.Clear();
    foreach (WaylandFenster f in _fenster.Values) { if (f.TaktFaellig) { _faellig.Add(f); } }
    foreach (WaylandFenster f in _faellig) { f.Takt(jetzt); }
    _faellig.Clear();
  }

  public unsafe void SitzFaehigkeiten(uint faehigkeiten)
  {
    // Capability bits: 1 is pointer, 2 is keyboard, 4 is touch. A device that already exists is
    // not created twice. One whose capability is gone sends nothing more and is released (release
    // exists from seat version 3); a returning capability gets a new object.
    void Gib(ref nint geraet, uint freigabe)
    {
      // Before seat version 3 there is no release request, so only the client proxy is destroyed.
      if (_sitzVersion >= 3) { Wayland.SendeZerstoerend(geraet, freigabe); } else { Wayland.ProxyDestroy(geraet); }
      geraet = 0;
    }
    // Lost devices are handled first, and the leave or cancel handlers run before the release, so
    // the windows hear about the loss.
    if ((faehigkeiten & 1) == 0 && _zeiger != 0) { ZeigerVerlassen(); Gib(ref _zeiger, 1); }
    if ((faehigkeiten & 2) == 0 && _tastatur != 0) { TastaturVerlassen(); Gib(ref _tastatur, 0); }
    if ((faehigkeiten & 4) == 0 && _beruehrung != 0) { BeruehrungAbbruch(); Gib(ref _beruehrung, 0); }
    if ((faehigkeiten & 1) != 0 && _zeiger == 0)
    {
      // get_pointer, get_keyboard and get_touch are opcodes 0, 1 and 2 of wl_seat.
      WlArg[] a = [WlArg.Zeiger(0)]; _zeiger = Wayland.Sende(Sitz, 0, Kern.Pointer, a);
      Wayland.ProxyAddListener(_zeiger, WaylandRueckrufe.Zeiger, Daten);
    }
    if ((faehigkeiten & 2) != 0 && _tastatur == 0)
    {
      WlArg[] a = [WlArg.Zeiger(0)]; _tastatur = Wayland.Sende(Sitz, 1, Kern.Keyboard, a);
      Wayland.ProxyAddListener(_tastatur, WaylandRueckrufe.Tastatur, Daten);
    }
    if ((faehigkeiten & 4) != 0 && _beruehrung == 0)
    {
      WlArg[] a = [WlArg.Zeiger(0)]; _beruehrung = Wayland.Sende(Sitz, 2, Kern.Touch, a);
      Wayland.ProxyAddListener(_beruehrung, WaylandRueckrufe.Beruehrung, Daten);
    }
  }

  /// <summary>
  /// Serial of the latest enter, button or key event; it is used for set_selection and start_drag.
  /// </summary>
  public uint LetzteSerie { get; private set; }

  public void ZeigerBetreten(uint serie, nint flaeche, double x, double y)
  {
    // The enter serial is kept apart from LetzteSerie because set_cursor needs the serial of the
    // pointer enter, while starting a drag (ZieheHinaus) needs that of the button press.
    LetzteSerie = _zeigerSerie = serie;
    // A surface not registered here yields no window. The arrow cursor is then shown, and
    // movements reach no window.
    _zeigerFenster = _fenster.GetValueOrDefault(flaeche);
    // The enter position is also reported as a move.
    ZeigeZeiger(_zeigerFenster?.Zeiger ?? Cursors.Arrow); ZeigerBewegt(x, y);
  }

  public void ZeigerVerlassen()
  {
    // The window gets Zeigerverloren at the last known position, with the buttons still recorded
    // as held.
    _zeigerFenster?.Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerverloren, 1,
      ZeigerArt.Gebunden, _zeigerLage, _tasten, 0, _mod, Libc.Jetzt, 0.5f));
    _zeigerFenster = null;
  }

  public void ZeigerBewegt(double x, double y)
  {
    _zeigerLage = new(x, y);
    _zeigerFenster?.Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerbewegt, 1,
      ZeigerArt.Gebunden, _zeigerLage, _tasten, 0, _mod, Libc.Jetzt,
      _tasten is 0 ? 0 : 0.5f));
  }

  public void ZeigerTaste(uint serie, uint code, bool gedrueckt)
  {
    LetzteSerie = serie;
    // Codes that LinuxZeiger cannot map give 0 and are dropped, which leaves _tasten unchanged.
    ZeigerTasten q = LinuxZeiger.TasteAusEvdev(code);
    if (q == 0) { return; }
    // With Primaer held, releasing Primaer gives 0; pressing another button ORs its bit in.
    _tasten = gedrueckt ? _tasten | q : _tasten & ~q;
    _zeigerFenster?.Gib(EingabeEreignis.Zeiger(
      gedrueckt ? EingabeArt.Zeigergedrueckt : EingabeArt.Zeigerlosgelassen, 1,
      ZeigerArt.Gebunden, _zeigerLage, _tasten, q, _mod, Libc.Jetzt,
      _tasten is 0 ? 0 : 0.5f));
  }

  public void ZeigerAchse(uint achse, double wert, bool wert120)
  {
    // RadAusWayland produces the deltas; if it rejects the axis or value, nothing is recorded.
    if (!LinuxZeiger.RadAusWayland(achse, wert, wert120, out double dx, out double dy)) { return; }
    if (_sitzVersion < 5)
    {
      // Vor Fassung 5 gibt es keinen Rahmen; jede Achsmeldung geht gleich hinaus.
      _zeigerFenster?.Gib(EingabeEreignis.Rad(1, _zeigerLage, dx, dy, _mod, Libc.Jetzt));
      return;
    }
    // value120 steps and plain values go into separate sums, so the frame can prefer one of them
    // without counting anything twice.
    if (wert120) { _hat120 = true; _rasteX += dx; _rasteY += dy; }
    else { _pixelX += dx; _pixelY += dy; }
  }

  public void ZeigerRahmen()
  {
    // Gibt es Raster-Werte im Rahmen, gewinnen sie; sonst die fein gezählten.
    double dx = _hat120 ? _rasteX : _pixelX, dy = _hat120 ? _rasteY : _pixelY;
    // All sums are reset at every frame, even when nothing is reported.
    _pixelX = _pixelY = _rasteX = _rasteY = 0; _hat120 = false;
    if (dx != 0 || dy != 0)
    {
      _zeigerFenster?.Gib(EingabeEreignis.Rad(1, _zeigerLage, dx, dy, _mod, Libc.Jetzt));
    }
  }

  /// <summary>Eine Fingerberührung, gemeldet als Zeigerereignis.</summary>
  public void Beruehrung(EingabeArt art, nint flaeche, int id, double x, double y)
  {
    WaylandFenster? f;
    // A new finger is bound to the surface it touched. The 32-finger limit or an unknown surface
    // drops it, and its later events are then ignored.
    if (art == EingabeArt.Zeigergedrueckt)
    {
      if (_finger.Count >= 32) { return; }
      f = _fenster.GetValueOrDefault(flaeche);
      if (f is null) { return; }
      _finger[id] = f;
    }
    else if (!_finger.TryGetValue(id, out f)) { return; }
    // NaN x stands for an event without coordinates, so the last position stored for the finger is
    // used instead.
    Point p = double.IsNaN(x) ? f.FingerLage(id) : new(x, y);
    f.MerkeFinger(id, p);
    // Down and motion report the primary button as held, while up reports none. The changed set is
    // primary for down and up and empty for motion.
    ZeigerTasten ziel = art == EingabeArt.Zeigerlosgelassen ? 0 : ZeigerTasten.Primaer;
    ZeigerTasten an = art == EingabeArt.Zeigerbewegt ? 0 : ZeigerTasten.Primaer;
    f.Gib(EingabeEreignis.Zeiger(art, LinuxZeiger.TouchId(id), ZeigerArt.Beruehrung, p,
      ziel, an, _mod, Libc.Jetzt, ziel is 0 ? 0 : 0.5f));
    // After up the finger also gets Zeigerverloren, so each touch pointer ends the same way a
    // mouse pointer leaving does.
    if (art == EingabeArt.Zeigerlosgelassen)
    {
      _finger.Remove(id); f.VergissFinger(id);
      f.Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerverloren, LinuxZeiger.TouchId(id),
        ZeigerArt.Beruehrung, p, 0, 0, _mod, Libc.Jetzt, 0f));
    }
  }

  public void BeruehrungAbbruch()
  {
    // Every active finger gets Beruehrungabgebrochen at its last stored position before the maps
    // are emptied.
    foreach ((int id, WaylandFenster f) in _finger)
    {
      f.Gib(EingabeEreignis.Zeiger(EingabeArt.Beruehrungabgebrochen, LinuxZeiger.TouchId(id),
        ZeigerArt.Beruehrung, f.FingerLage(id), 0, 0, _mod, Libc.Jetzt, 0f));
    }
    foreach (WaylandFenster f in _finger.Values) { f.LeereFinger(); }
    _finger.Clear();
  }

  /// <summary>
  /// Replaces the keymap from the descriptor sent by the compositor; the descriptor is closed on
  /// every path.
  /// </summary>
  public unsafe void TastaturBelegung(uint format, int fd, uint groesse)
  {
    try
    {
      // Format 1 is XKB_V1. A keymap of 0 bytes or over 16 MiB is refused, and so is any keymap
      // once xkb is known to be missing.
      if (_ohneXkb || format != 1 || groesse is 0 or > 16 * 1024 * 1024) { return; }
      // Mapped read-only (PROT_READ, 1) and private (MAP_PRIVATE, 2).
      nint karte = Libc.Mmap(0, groesse, 1, 2, fd, 0);
      if (karte == Libc.MapFailed) { return; }
      try
      {
        if (_xkbKontext == 0) { _xkbKontext = Xkb.ContextNew(0); }
        ReadOnlySpan<byte> bytes = new((void*)karte, (int)groesse);
        // The map may end in a NUL; only the text before it is parsed, or the whole map if it has
        // none.
        int nul = bytes.IndexOf((byte)0);
        nint neu = Xkb.KeymapNewFromBuffer(_xkbKontext, (byte*)karte,
          (nuint)(nul < 0 ? bytes.Length : nul), 1, 0);
        // A keymap that fails to compile leaves the previous keymap and state in use.
        if (neu == 0) { return; }
        // The old state is dropped before the old keymap it was built on.
        if (_xkbZustand != 0) { Xkb.StateUnref(_xkbZustand); }
        if (_belegung != 0) { Xkb.KeymapUnref(_belegung); }
        _belegung = neu; _xkbZustand = Xkb.StateNew(neu);
        // The compose table depends only on the locale, so it is built once and kept across keymap
        // changes.
        if (_compose == 0)
        {
          nint tabelle = Xkb.ComposeTableNewFromLocale(_xkbKontext, Xkb.Gebietsschema(), 0);
          if (tabelle != 0) { _compose = Xkb.ComposeStateNew(tabelle, 0); Xkb.ComposeTableUnref(tabelle); }
        }
      }
      finally { Libc.Munmap(karte, groesse); }
    }
    catch (Exception ausnahme) when (ausnahme is DllNotFoundException or EntryPointNotFoundException)
    {
      // Die Auflösung bleibt bei ihren statischen Tabellen, die Modifikatoren
      // auch; nur die Umschrift ist weg.
      _ohneXkb = true; _xkbZustand = _belegung = _compose = _xkbKontext = 0;
    }
    finally { Libc.Close(fd); }
  }

  public void TastaturBetreten(uint serie, nint flaeche)
  {
    LetzteSerie = serie; _tastaturFenster = _fenster.GetValueOrDefault(flaeche);
  }
  public void TastaturVerlassen()
  {
    // Leaving stops repeat and clears the modifiers, so a key held while focus moves cannot keep
    // repeating or stay stuck.
    Wiederholung.Stoppe(); _tastaturFenster = null; _mod = ModifierKeys.Keine;
  }
  public void TastaturModifikatoren(uint gedrueckt, uint verriegelt, uint gesperrt, uint gruppe)
  {
    if (_xkbZustand == 0) { return; }
    // The depressed, latched and locked modifier masks are applied. The depressed and latched
    // layouts are 0, and the group goes in as the locked layout.
    Xkb.StateUpdateMask(_xkbZustand, gedrueckt, verriegelt, gesperrt, 0, 0, gruppe);
    // Modifiers are read back as effective (mask 8), so latched and locked ones count too.
    _mod = LinuxZeiger.Modifikatoren(Aktiv("Shift"), Aktiv("Control"), Aktiv("Mod1"), Aktiv("Mod4"));
  }
  private bool Aktiv(string name) => Xkb.StateModNameIsActive(_xkbZustand, name, 8/*EFFEKTIV*/) > 0;

  public void TastaturTaste(uint serie, uint code, bool gedrueckt)
  {
    LetzteSerie = serie;
    long jetzt = Libc.Jetzt;
    // evdev codes are xkb keycodes minus 8. Repeat starts only for keys the keymap marks as
    // repeating, so without a keymap nothing repeats.
    if (gedrueckt && _belegung != 0 && Xkb.KeymapKeyRepeats(_belegung, code + 8) != 0)
    {
      Wiederholung.Beginne(code, jetzt);
    }
    else if (!gedrueckt) { Wiederholung.Ende(code); }
    Taste(code, gedrueckt, false, jetzt);
  }

  /// <summary>
  /// Delivers one key event to the keyboard-focus window and, for a press, the text it produces;
  /// repeats from Bereit also come through here, with wiederholung true.
  /// </summary>
  private void Taste(uint code, bool gedrueckt, bool wiederholung, long jetzt)
  {
    if (_tastaturFenster is not { } f) { return; }
    uint xkb = code + 8;
    // Ohne Belegung steht keine Auflösung für die Tastensymbole bereit.
    uint sym = _xkbZustand is 0 ? 0 : Xkb.StateKeyGetOneSym(_xkbZustand, xkb);
    // Ohne xkb führt die Taste selbst die Modifikatoren nach.
    if (_ohneXkb && LinuxTasten.Modifikator(code) is { } m and not 0)
    { _mod = gedrueckt ? _mod | m : _mod & ~m; }
    f.Gib(EingabeEreignis.Taste(gedrueckt, LinuxTasten.Taste(sym, code), _mod, wiederholung, jetzt));
    // Releases and chords with Alt, Control or Logo produce no text, and without an xkb state
    // there is none to get.
    if (!gedrueckt || _xkbZustand == 0 || (_mod & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Logo)) != 0) { return; }
    string text = TextZurTaste(xkb, sym);
    if (text.Length > 0) { f.Folge.Uebernimm(text, jetzt, _mod); }
  }

  /// <summary>
  /// A finished compose sequence takes precedence; otherwise the UTF-8 that the state gives for the
  /// key is used.
  /// </summary>
  private unsafe string TextZurTaste(uint xkbCode, uint symbol)
  {
    Span<byte> puffer = stackalloc byte[64];
    // Feed result 1 means the compose state accepted the symbol; otherwise compose is bypassed for
    // it.
    if (_compose != 0 && Xkb.ComposeStateFeed(_compose, symbol) == 1)
    {
      switch (Xkb.ComposeStateGetStatus(_compose))
      {
        case 1: return ""; // noch kein Sequenzende
        case 3: Xkb.ComposeStateReset(_compose); return ""; // Sequenz abgebrochen
        // Status 2 is a finished sequence: its UTF-8 is read and the state reset for the next one.
        case 2:
          int laenge;
          fixed (byte* a = &puffer[0]) { laenge = Xkb.ComposeStateGetUtf8(_compose, a, (nuint)puffer.Length); }
          Xkb.ComposeStateReset(_compose);
          // The length is clamped into 0..63, so the slice stays inside the 64-byte buffer. A
          // reported 70 reads 63 bytes, and a negative result gives empty text.
          return Wellavik.UI.Hosts.Plattform.Textumwandlung.AusUtf8(puffer[..Math.Clamp(laenge, 0, puffer.Length - 1)], 1048576);
      }
    }
    // Also reached when compose is idle (status 0) for this symbol.
    int n;
    fixed (byte* a = &puffer[0]) { n = Xkb.StateKeyGetUtf8(_xkbZustand, xkbCode, a, (nuint)puffer.Length); }
    return Wellavik.UI.Hosts.Plattform.Textumwandlung.AusUtf8(puffer[..Math.Clamp(n, 0, puffer.Length - 1)], 1048576);
  }

  // --- Zwischenablage -------------------------------------------------------

  private static readonly string[] TextTypen =
    ["text/plain;charset=utf-8", "UTF8_STRING", "text/plain", "TEXT", "STRING"];

  /// <summary>
  /// Offers beyond the 16 tracked ones get no listener, so their types are never collected and they
  /// cannot be read.
  /// </summary>
  public unsafe void NeuesAngebot(nint angebot)
  {
    if (_angebote.Count >= 16) { return; }
    _angebote[angebot] = [];
    Wayland.ProxyAddListener(angebot, WaylandRueckrufe.Angebot, Daten);
  }

  public void AngebotTyp(nint angebot, string mime)
  {
    if (_angebote.TryGetValue(angebot, out List<string>? typen) && typen.Count < 64) { typen.Add(mime); }
  }

  public void Auswahl(nint angebot)
  {
    // The Remove both tests that the replaced offer is still tracked and untracks it, so its
    // destroy (opcode 2) is sent at most once.
    if (_auswahl != 0 && _auswahl != angebot && _angebote.Remove(_auswahl))
    { Wayland.SendeZerstoerend(_auswahl, 2); }
    // 0 means there is no selection; LeseText then returns null unless this connection owns it.
    _auswahl = angebot;
  }

  public unsafe string? LeseText()
  {
    // Our own selection is answered from memory, because a pipe read would wait for our own send
    // event, which only this thread could dispatch.
    if (_eigeneQuelle != 0) { return _eigenerText; }
    if (_auswahl == 0 || !_angebote.TryGetValue(_auswahl, out List<string>? typen)) { return null; }
    string? typ = null;
    // The first type in TextTypen order that the offer announced is the one requested.
    foreach (string t in TextTypen) { if (typen.Contains(t)) { typ = t; break; } }
    if (typ is null) { return null; }
    int* rohr = stackalloc int[2];
    // O_CLOEXEC keeps both descriptors out of child processes.
    if (Libc.Pipe2(rohr, 0x80000/*O_CLOEXEC*/) != 0) { return null; }
    nint name = Marshal.StringToCoTaskMemUTF8(typ);
    try { WlArg[] a = [WlArg.Zeiger(name), WlArg.Int(rohr[1])]; Wayland.Sende(_auswahl, 1, null, a); }
    finally { Marshal.FreeCoTaskMem(name); }
    // Our copy of the write end is closed so the read sees end of file once the source closes its
    // own. The flush sends receive before the wait starts.
    Libc.Close(rohr[1]); Wayland.DisplayFlush(_display);
    // Waits with a limit of 2000 and reads at most MaxZwischenablage bytes; the result is null on
    // failure.
    byte[]? inhalt = Libc.LeseMitFrist(rohr[0], MaxZwischenablage, 2000);
    Libc.Close(rohr[0]);
    // KuerzeUtf8 picks the byte count kept within the 4 MiB cap before decoding.
    return inhalt is null ? null : Wellavik.UI.Hosts.Plattform.Textumwandlung.AusUtf8(inhalt.AsSpan(0, LinuxText.KuerzeUtf8(inhalt, MaxZwischenablage)), 1048576);
  }

  public unsafe bool SchreibeText(ReadOnlySpan<char> text)
  {
    // Setting the selection needs the serial of an input event. While LetzteSerie is still 0 no
    // such event has arrived, and the call returns false.
    if (DatengeraetVerwaltung == 0 || _datengeraet == 0 || LetzteSerie == 0) { return false; }
    nint quelle = Wayland.Sende(DatengeraetVerwaltung, 0, Kern.DataSource, [WlArg.Zeiger(0)]);
    Wayland.ProxyAddListener(quelle, WaylandRueckrufe.Quelle, Daten);
    // Every text type is offered, so readers that use older type names still find one.
    foreach (string typ in TextTypen)
    {
      nint name = Marshal.StringToCoTaskMemUTF8(typ);
      try { WlArg[] a = [WlArg.Zeiger(name)]; Wayland.Sende(quelle, 0, null, a); }
      finally { Marshal.FreeCoTaskMem(name); }
    }
    WlArg[] w = [WlArg.Zeiger(quelle), WlArg.UInt(LetzteSerie)];
    // set_selection is opcode 1 of wl_data_device.
    Wayland.Sende(_datengeraet, 1, null, w);
    // The previous own source is destroyed (wl_data_source.destroy, opcode 1) once it has been
    // replaced.
    if (_eigeneQuelle != 0) { Wayland.SendeZerstoerend(_eigeneQuelle, 1); }
    // The stored text is capped at 1048576 chars by KuerzeZeichen.
    _eigeneQuelle = quelle; _eigenerText = LinuxText.KuerzeZeichen(text.ToString(), 1048576);
    return true;
  }

  /// <summary>
  /// Answers a send event, with the drag source checked before our clipboard source. The descriptor
  /// is closed on every path, which also signals the reader that the data is complete.
  /// </summary>
  public unsafe void QuelleSenden(nint quelle, string mime, int fd)
  {
    try
    {
      if (SendeZiehdaten(quelle, mime, fd)) { return; }
      // Sources other than the current clipboard source, such as a replaced one, get nothing
      // written.
      if (quelle != _eigeneQuelle) { return; }
      string? text = _eigenerText;
      if (text is null) { return; }
      byte[] bytes = Encoding.UTF8.GetBytes(text);
      Libc.SchreibeAlles(fd, bytes.AsSpan(0, LinuxText.KuerzeUtf8(bytes, MaxZwischenablage)));
    }
    finally { Libc.Close(fd); }
  }

  /// <summary>
  /// A cancelled drag source is ended through BrichZiehenAb. Any other source is destroyed, and if
  /// it was our clipboard source the selection is no longer ours.
  /// </summary>
  public void QuelleAbgebrochen(nint quelle)
  {
    if (BrichZiehenAb(quelle)) { return; }
    Wayland.SendeZerstoerend(quelle, 1);
    if (quelle != _eigeneQuelle) { return; }
    _eigeneQuelle = 0; _eigenerText = null;
  }

  // --- Texteingabe ----------------------------------------------------------

  /// <summary>Merkt den gewünschten Texteingabezustand eines Fensters vor und wendet ihn an.</summary>
  public void SetzeTexteingabe(WaylandFenster fenster, TexteingabeZustand zustand)
  {
    _textWunsch = zustand; _textWunschFenster = fenster; WendeTexteingabeAn();
  }

  /// <summary>
  /// Enables text input only when the window holding text-input focus is the one that asked and its
  /// state wants input with IME; otherwise a running session is disabled.
  /// </summary>
  private unsafe void WendeTexteingabeAn()
  {
    if (_textEingabe == 0) { return; }
    bool anwenden = _textFenster is not null && ReferenceEquals(_textFenster, _textWunschFenster)
      && _textWunsch is { Aktiv: true, ImeErlaubt: true };
    if (anwenden)
    {
      // enable (opcode 1) is sent only on the change to active; later calls only refresh the
      // content type and caret.
      if (!_textAktiv) { Wayland.Sende(_textEingabe, 1, null, default); }
      // Inhaltsart: kein Hinweis, gewöhnlicher Zweck.
      WlArg[] a = [WlArg.UInt(0), WlArg.UInt(0)];
      // set_content_type (opcode 5) with hint 0 and purpose 0.
      Wayland.Sende(_textEingabe, 5, null, a);
      Rect c = _textWunsch.Caret;
      // A caret with a non-finite position is skipped, and width and height are at least 1. Caret
      // (10.4, 20.6, 0, 18) is sent as 10, 21, 1, 18.
      if (double.IsFinite(c.X) && double.IsFinite(c.Y))
      {
        WlArg[] b = [WlArg.Int(Runde(c.X)), WlArg.Int(Runde(c.Y)),
          WlArg.Int(Math.Max(1, Runde(c.Width))), WlArg.Int(Math.Max(1, Runde(c.Height)))];
        Wayland.Sende(_textEingabe, 6, null, b);
      }
      // commit (opcode 7) makes the pending requests take effect.
      Wayland.Sende(_textEingabe, 7, null, default);
    }
    else if (_textAktiv)
    {
      // Abschalten und bestätigen.
      Wayland.Sende(_textEingabe, 2, null, default);
      Wayland.Sende(_textEingabe, 7, null, default);
    }
    _textAktiv = anwenden;
  }

  public void TextBetreten(nint flaeche)
  {
    // A new text-input focus starts disabled, so the wanted state is applied from scratch,
    // including enable.
    _textFenster = _fenster.GetValueOrDefault(flaeche); _textAktiv = false;
    WendeTexteingabeAn();
  }

  public void TextVerlassen()
  {
    // TextZustand.Verlassen receives the window's Folge before the focus is cleared.
    if (_textFenster is { } f) { TextZustand.Verlassen(f.Folge, Libc.Jetzt); }
    _textFenster = null; _textAktiv = false;
  }

  public void TextFertig()
  {
    // With no text-input focus the done event is ignored.
    if (_textFenster is { } f) { TextZustand.Fertig(f.Folge, Libc.Jetzt); }
  }

  /// <summary>
  /// Disposes the windows over a copy, then the xkb objects in dependency order, the cursor buffers
  /// and theme, the connection, and last the handle, so Daten stays valid while the display is torn
  /// down.
  /// </summary>
  public void Dispose()
  {
    foreach (WaylandFenster f in new List<WaylandFenster>(_fenster.Values)) { f.Dispose(); }
    if (_xkbZustand != 0) { Xkb.StateUnref(_xkbZustand); }
    if (_belegung != 0) { Xkb.KeymapUnref(_belegung); }
    if (_compose != 0) { Xkb.ComposeStateUnref(_compose); }
    if (_xkbKontext != 0) { Xkb.ContextUnref(_xkbKontext); }
    _xkbZustand = _belegung = _compose = _xkbKontext = 0;
    foreach (WaylandPuffer p in _zeigerBilder.Values) { p.Dispose(); } _zeigerBilder.Clear();
    if (_cursorThema != 0) { Wayland.CursorThemeDestroy(_cursorThema); }
    _cursorThema = 0;
    if (_display != 0) { Wayland.DisplayDisconnect(_display); }
    if (_selbst.IsAllocated) { _selbst.Free(); }
  }

  // --- Ziehen und Ablegen ---------------------------------------------------

  /// <summary>Die Quellaktionen eines Angebots.</summary>
  public void AngebotQuellAktionen(nint angebot, uint aktionen)
  { if (_angebote.ContainsKey(angebot)) { _angebotAktionen[angebot] = aktionen; } }

  /// <summary>
  /// A new enter first ends any previous offer; an enter without an offer does nothing more.
  /// </summary>
  public void ZiehenBetreten(uint serie, nint flaeche, double x, double y, nint angebot)
  {
    BeendeZiehenAngebot();
    if (angebot == 0) { return; }
    List<string> typen = _angebote.GetValueOrDefault(angebot) ?? [];
    _ziehAngebot = angebot; _ziehSerie = serie;
    _ziehFenster = _fenster.GetValueOrDefault(flaeche);
    // Ziehformate.Bester picks the type that will be accepted; null means no type is usable.
    _ziehTyp = Wellavik.UI.Hosts.Plattform.Ziehformate.Bester(typen);
    // Das eigene Ziehen liest nicht über ein Rohr; sein Inhalt liegt schon da.
    _ziehDaten = (_ziehQuelle != 0 ? _ziehQuellDaten : null) ?? LiesAngebot(angebot, typen);
    MeldeZiehen(EingabeArt.Ablageziehen, x, y, true);
  }

  /// <summary>
  /// Motion without an active offer is ignored.
  /// </summary>
  public void ZiehenBewegt(double x, double y)
  { if (_ziehAngebot != 0) { MeldeZiehen(EingabeArt.Ablageziehen, x, y, false); } }

  public void ZiehenVerlassen()
  {
    // The window is told at the last drag position, with no data.
    _ziehFenster?.Gib(EingabeEreignis.Ablage(EingabeArt.Ablageverlassen, _ziehLage, null,
      DragDropEffects.None, _mod, Libc.Jetzt));
    BeendeZiehenAngebot();
  }

  /// <summary>Die Ablage: an das Fenster; hat es eine Wirkung ausgeführt, wird das Angebot abgeschlossen (finish), dann freigegeben.</summary>
  public unsafe void ZiehenAbgelegt()
  {
    // A drop with no window, because the enter named an unknown surface, only releases the offer.
    if (_ziehFenster is { } f)
    {
      f.Gib(EingabeEreignis.Ablage(EingabeArt.Ablegen, _ziehLage, _ziehDaten, Erlaubt(), _mod, Libc.Jetzt));
      // finish (opcode 3) exists from offer version 3 onward and is sent only if the target
      // reports a result other than None.
      if ((f.Ablageziel?.AblageErgebnis ?? DragDropEffects.None) != DragDropEffects.None
          && Wayland.ProxyGetVersion(_ziehAngebot) >= 3)
      { Wayland.Sende(_ziehAngebot, 3, null, default); }
    }
    BeendeZiehenAngebot();
  }

  /// <summary>
  /// Copy is assumed when no source actions were recorded for the offer.
  /// </summary>
  private DragDropEffects Erlaubt()
    => _angebotAktionen.TryGetValue(_ziehAngebot, out uint a)
      ? WaylandZiehen.Wirkungen(a) : DragDropEffects.Copy;

  private unsafe void MeldeZiehen(EingabeArt art, double x, double y, bool mitDaten)
  {
    if (_ziehFenster is not { } f) { return; }
    _ziehLage = new(x, y);
    DragDropEffects erlaubt = Erlaubt();
    f.Gib(EingabeEreignis.Ablage(art, _ziehLage, mitDaten ? _ziehDaten : null, erlaubt, _mod, Libc.Jetzt));

    // Die Wirkung am Ziel; ohne Ziel verspricht das Angebot nichts.
    DragDropEffects wahl = (f.Ablageziel?.AblageWirkung ?? DragDropEffects.None) & erlaubt;
    // set_actions (opcode 4) carries the chosen set and its preferred action.
    WlArg[] wirkung = [WlArg.UInt(WaylandZiehen.Aktionen(wahl)), WlArg.UInt(WaylandZiehen.Bevorzugt(wahl))];
    Wayland.Sende(_ziehAngebot, 4, null, wirkung);
    // Angenommen wird der beste Typ, nur wenn eine Wirkung gewählt ist.
    nint zeiger = wahl is not DragDropEffects.None && _ziehTyp is { } typ ? Marshal.StringToCoTaskMemUTF8(typ) : 0;
    try
    {
      WlArg[] v = [WlArg.UInt(_ziehSerie), WlArg.Zeiger(zeiger)];
      Wayland.Sende(_ziehAngebot, 0, null, v);
    }
    finally { if (zeiger != 0) { Marshal.FreeCoTaskMem(zeiger); } }
    // Flushed so the source gets the feedback while the drag is still going.
    Wayland.DisplayFlush(_display);
  }

  /// <summary>Gibt das laufende Angebot frei.</summary>
  private void BeendeZiehenAngebot()
  {
    if (_ziehAngebot != 0)
    {
      _angebotAktionen.Remove(_ziehAngebot);
      // The Remove succeeds only once per offer, so destroy (opcode 2) is sent at most once.
      if (_angebote.Remove(_ziehAngebot)) { Wayland.SendeZerstoerend(_ziehAngebot, 2); }
    }
    _ziehAngebot = 0; _ziehFenster = null; _ziehDaten = null; _ziehTyp = null;
  }

  /// <summary>
  /// Fetches the best type and, for a URI list, also the best other type as plain text; any type
  /// that fails to arrive is left out.
  /// </summary>
  private DataObject LiesAngebot(nint angebot, IReadOnlyList<string> typen)
  {
    Dictionary<string, byte[]> inhalt = new(StringComparer.Ordinal);
    string? bester = Wellavik.UI.Hosts.Plattform.Ziehformate.Bester(typen);
    if (bester is not null)
    {
      byte[]? b = Empfange(angebot, bester);
      if (b is not null) { inhalt[bester] = b; }
      // Der Klartext zur Adressliste, wo das Toolkit ihn braucht.
      if (bester == "text/uri-list" && Wellavik.UI.Hosts.Plattform.Ziehformate.Bester(typen.Where(t => t != "text/uri-list")) is { } text)
      {
        byte[]? t = Empfange(angebot, text);
        if (t is not null) { inhalt[text] = t; }
      }
    }
    return Wellavik.UI.Hosts.Plattform.Ziehformate.AusTypen(inhalt);
  }

  /// <summary>
  /// Same pipe scheme as LeseText, with a limit of 1000 and a cap of MaxZwischenablage bytes.
  /// </summary>
  private unsafe byte[]? Empfange(nint angebot, string mime)
  {
    int* rohr = stackalloc int[2];
    if (Libc.Pipe2(rohr, 0x80000/*O_CLOEXEC*/) != 0) { return null; }
    nint name = Marshal.StringToCoTaskMemUTF8(mime);
    try { WlArg[] a = [WlArg.Zeiger(name), WlArg.Int(rohr[1])]; Wayland.Sende(angebot, 1, null, a); }
    finally { Marshal.FreeCoTaskMem(name); }
    Libc.Close(rohr[1]); Wayland.DisplayFlush(_display);
    byte[]? inhalt = Libc.LeseMitFrist(rohr[0], MaxZwischenablage, 1000);
    Libc.Close(rohr[0]);
    return inhalt;
  }

  // --- Ziehen hinaus --------------------------------------------------------

  /// <summary>Ja, wenn ein Ziehen hinaus möglich ist und noch keines läuft.</summary>
  public bool KannZiehen => DatengeraetVerwaltung != 0 && _datengeraet != 0 && _ziehQuelle == 0;

  /// <summary>
  /// Starts an outgoing drag from the window's surface with the serial of the last input event. The
  /// task completes when the target finishes or the source is cancelled.
  /// </summary>
  public unsafe Task<DragDropEffects> ZieheHinaus(WaylandFenster f, DataObject daten, DragDropEffects erlaubt)
  {
    if (!KannZiehen) { throw new InvalidOperationException("Ziehen hinaus geht hier nicht (kein Datengerät oder schon ein Ziehen)."); }
    nint quelle = Wayland.Sende(DatengeraetVerwaltung, 0, Kern.DataSource, [WlArg.Zeiger(0)]);
    Wayland.ProxyAddListener(quelle, WaylandRueckrufe.Quelle, Daten);
    // Every type that Ziehformate.Angeboten derives from the data is offered.
    foreach (string typ in Wellavik.UI.Hosts.Plattform.Ziehformate.Angeboten(daten))
    {
      nint name = Marshal.StringToCoTaskMemUTF8(typ);
      try { WlArg[] a = [WlArg.Zeiger(name)]; Wayland.Sende(quelle, 0, null, a); }
      finally { Marshal.FreeCoTaskMem(name); }
    }
    WlArg[] wirkung = [WlArg.UInt(WaylandZiehen.Aktionen(erlaubt))];
    // set_actions on the source is opcode 2.
    Wayland.Sende(quelle, 2, null, wirkung);
    // start_drag (opcode 0) takes the source, the origin surface, no icon surface and the serial.
    WlArg[] start = [WlArg.Zeiger(quelle), WlArg.Zeiger(f.Flaeche), WlArg.Zeiger(0), WlArg.UInt(LetzteSerie)];
    Wayland.Sende(_datengeraet, 0, null, start);
    Wayland.DisplayFlush(_display);
    // Continuations run asynchronously, so code awaiting the task does not run inside the Wayland
    // callback that completes it.
    _ziehFertig = new(TaskCreationOptions.RunContinuationsAsynchronously);
    (_ziehQuelle, _ziehQuellDaten, _ziehErlaubt, _ziehQuellAktion, _ziehQuellFenster)
      = (quelle, daten, erlaubt & (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link), 0, f);
    return _ziehFertig.Task;
  }

  /// <summary>Die vom Ziel gewählte Aktion.</summary>
  public void QuelleAktion(nint quelle, uint aktion)
  { if (quelle == _ziehQuelle) { _ziehQuellAktion = aktion; } }

  /// <summary>Der Abschluss; die letzte gewählte Aktion zählt.</summary>
  public void QuelleFertig(nint quelle)
  {
    if (quelle != _ziehQuelle) { return; }
    // If the target chose 1 (copy) and the drag allowed Copy|Move, the result is Copy; an action
    // outside the allowed set yields None.
    BeendeZiehQuelle(WaylandZiehen.Wirkungen(_ziehQuellAktion) & _ziehErlaubt);
  }

  /// <summary>
  /// Returns true for any send on the active drag source, even when the data holds nothing for that
  /// type, so QuelleSenden does not treat it as clipboard.
  /// </summary>
  private bool SendeZiehdaten(nint quelle, string mime, int fd)
  {
    if (quelle != _ziehQuelle || _ziehQuelle == 0) { return false; }
    byte[]? b = _ziehQuellDaten is { } d ? Wellavik.UI.Hosts.Plattform.Ziehformate.Inhalt(d, mime) : null;
    // The payload is cut at MaxZwischenablage bytes.
    if (b is not null) { Libc.SchreibeAlles(fd, b.AsSpan(0, Math.Min(b.Length, MaxZwischenablage))); }
    return true;
  }

  private bool BrichZiehenAb(nint quelle)
  {
    if (quelle != _ziehQuelle || _ziehQuelle == 0) { return false; }
    BeendeZiehQuelle(DragDropEffects.None);
    return true;
  }

  /// <summary>
  /// State is cleared before the task completes, so a continuation can start a new drag at once.
  /// </summary>
  private void BeendeZiehQuelle(DragDropEffects wirkung)
  {
    TaskCompletionSource<DragDropEffects>? fertig = _ziehFertig;
    WaylandFenster? f = _ziehQuellFenster;
    Wayland.SendeZerstoerend(_ziehQuelle, 1);
    (_ziehQuelle, _ziehQuellDaten, _ziehFertig, _ziehQuellFenster) = (0, null, null, null);
    fertig?.TrySetResult(wirkung);
    // Das Loslassen der Taste ging während des Ziehens an den Compositor; hier wird es nachgereicht.
    if ((_tasten & ZeigerTasten.Primaer) == 0) { return; }
    // Only a primary button still recorded as held gets a synthesized release, at the last pointer
    // position, sent to the window that started the drag.
    _tasten &= ~ZeigerTasten.Primaer;
    f?.Gib(EingabeEreignis.Zeiger(EingabeArt.Zeigerlosgelassen, 1,
      ZeigerArt.Gebunden, _zeigerLage, _tasten, ZeigerTasten.Primaer, _mod, Libc.Jetzt, 0.5f));
  }

  /// <summary>Rundet auf ganze Einheiten, begrenzt auf ±1 000 000; Unendliches wird null.</summary>
  internal static int Runde(double wert)
  {
    if (!double.IsFinite(wert)) { return 0; }
    // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4; 2e6 gives 1000000, and NaN
    // gives 0.
    return (int)Math.Clamp(Math.Round(wert), -1e6, 1e6);
  }
}
