/*
 * Builds the native listener tables that libwayland calls for registry, window, output, input,
 * data-transfer, text-input and buffer events, and the unmanaged entry points they point to. Each
 * table is a block of function pointers in the protocol's event order, so libwayland picks an
 * entry by event opcode and each entry's signature must match that event's arguments. Most
 * handlers turn their first argument, a GCHandle stored as the listener's user data, back into a
 * WaylandVerbindung, WaylandFenster or WaylandPuffer and forward converted arguments; a zero or
 * mismatched handle makes the call a no-op. Exceptions are caught in each handler and handed to
 * Ausnahmefalle.Merke.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die statischen Rückruftabellen für die Wayland-Listener.
/// Jeder Eintrag ist ein Funktionszeiger; nativer Code ruft ihn mit den
/// Benutzerdaten des Empfänger-Objekts als erstem Argument.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class WaylandRueckrufe
{
    /// <summary>
    /// Entries follow wl_registry's event order, global then global_remove; this position, not the
    /// field name, decides which handler receives which event.
    /// </summary>
    public static readonly unsafe nint* Registry = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, byte*, uint, void>)&RegistryGlobal,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&RegistryEntfernt);

    public static readonly unsafe nint* Rueckruf = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&RueckrufFertig);

    public static readonly unsafe nint* WmBase = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&WmBasePing);

    public static readonly unsafe nint* XdgSurface = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&XdgSurfaceKonfiguriert);

    /// <summary>
    /// xdg_toplevel events configure and close, in that order.
    /// </summary>
    public static readonly unsafe nint* Toplevel = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, int, int, WlArray*, void>)&ToplevelKonfiguriert,
        (nint)(delegate* unmanaged<nint, nint, void>)&ToplevelSchliessen);

    /// <summary>
    /// Single preferred_scale event of wp_fractional_scale_v1, whose value is the scale times 120.
    /// </summary>
    public static readonly unsafe nint* Fraktional = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&FraktionalSkalierung);

    /// <summary>
    /// wl_surface enter and leave, each reporting the wl_output the surface now covers or no longer
    /// covers.
    /// </summary>
    public static readonly unsafe nint* Oberflaeche = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&OberflaecheBetreten,
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&OberflaecheVerlassen);

    /// <summary>
    /// wl_output order is geometry, mode, done, scale, name, description; ignored events still need
    /// entries with matching signatures so every opcode lands on a callable function.
    /// </summary>
    public static readonly unsafe nint* Ausgabe = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, int, int, int, int, int, byte*, byte*, int, void>)&AusgabeGeometrie,
        (nint)(delegate* unmanaged<nint, nint, uint, int, int, int, void>)&AusgabeModus,
        (nint)(delegate* unmanaged<nint, nint, void>)&Leer0,
        (nint)(delegate* unmanaged<nint, nint, int, void>)&AusgabeSkalierung,
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&Leer1s,
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&Leer1s);

    public static readonly unsafe nint* Sitz = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&SitzFaehigkeiten,
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&Leer1s);

    /// <summary>
    /// wl_pointer order runs enter, leave, motion, button, axis, frame, then axis_source,
    /// axis_stop, axis_discrete, axis_value120 and axis_relative_direction, of which only
    /// axis_value120 is handled. The entry count must cover every event the bound protocol version
    /// can send.
    /// </summary>
    public static readonly unsafe nint* Zeiger = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, nint, int, int, void>)&ZeigerBetreten,
        (nint)(delegate* unmanaged<nint, nint, uint, nint, void>)&ZeigerVerlassen,
        (nint)(delegate* unmanaged<nint, nint, uint, int, int, void>)&ZeigerBewegt,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, uint, uint, void>)&ZeigerTaste,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, int, void>)&ZeigerAchse,
        (nint)(delegate* unmanaged<nint, nint, void>)&ZeigerRahmen,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&Leer1u,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, void>)&Leer2u,
        (nint)(delegate* unmanaged<nint, nint, uint, int, void>)&Leer1u1i,
        (nint)(delegate* unmanaged<nint, nint, uint, int, void>)&ZeigerAchse120,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, void>)&Leer2u);

    /// <summary>
    /// wl_keyboard order: keymap, enter, leave, key, modifiers, repeat_info.
    /// </summary>
    public static readonly unsafe nint* Tastatur = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, int, uint, void>)&TastaturBelegung,
        (nint)(delegate* unmanaged<nint, nint, uint, nint, WlArray*, void>)&TastaturBetreten,
        (nint)(delegate* unmanaged<nint, nint, uint, nint, void>)&TastaturVerlassen,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, uint, uint, void>)&TastaturTaste,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, uint, uint, uint, void>)&TastaturModifikatoren,
        (nint)(delegate* unmanaged<nint, nint, int, int, void>)&TastaturWiederholung);

    /// <summary>
    /// wl_touch order: down, up, motion, frame, cancel, shape, orientation; frame, shape and
    /// orientation are ignored.
    /// </summary>
    public static readonly unsafe nint* Beruehrung = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, uint, uint, nint, int, int, int, void>)&BeruehrungAb,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, int, void>)&BeruehrungAuf,
        (nint)(delegate* unmanaged<nint, nint, uint, int, int, int, void>)&BeruehrungBewegt,
        (nint)(delegate* unmanaged<nint, nint, void>)&Leer0,
        (nint)(delegate* unmanaged<nint, nint, void>)&BeruehrungAbbruch,
        (nint)(delegate* unmanaged<nint, nint, int, int, int, void>)&Leer3i,
        (nint)(delegate* unmanaged<nint, nint, int, int, void>)&Leer2i);

    /// <summary>
    /// wl_data_device order: data_offer, enter, leave, motion, drop, selection.
    /// </summary>
    public static readonly unsafe nint* Datengeraet = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&DatenAngebot,
        (nint)(delegate* unmanaged<nint, nint, uint, nint, int, int, nint, void>)&DatenBetreten,
        (nint)(delegate* unmanaged<nint, nint, void>)&DatenVerlassen,
        (nint)(delegate* unmanaged<nint, nint, uint, int, int, void>)&DatenBewegt,
        (nint)(delegate* unmanaged<nint, nint, void>)&DatenAbgelegt,
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&DatenAuswahl);

    /// <summary>
    /// wl_data_offer order: offer, source_actions, action; the action event is ignored.
    /// </summary>
    public static readonly unsafe nint* Angebot = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&AngebotTyp,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&AngebotQuellAktionen,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&Leer1u);

    /// <summary>
    /// wl_data_source order: target, send, cancelled, dnd_drop_performed, dnd_finished, action;
    /// target and dnd_drop_performed are ignored.
    /// </summary>
    public static readonly unsafe nint* Quelle = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&Leer1s,
        (nint)(delegate* unmanaged<nint, nint, byte*, int, void>)&QuelleSenden,
        (nint)(delegate* unmanaged<nint, nint, void>)&QuelleAbgebrochen,
        (nint)(delegate* unmanaged<nint, nint, void>)&Leer0,
        (nint)(delegate* unmanaged<nint, nint, void>)&QuelleFertig,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&QuelleAktion);

    /// <summary>
    /// Order matches zwp_text_input_v3: enter, leave, preedit_string, commit_string,
    /// delete_surrounding_text, done; deleting surrounding text is ignored.
    /// </summary>
    public static readonly unsafe nint* TextEingabe = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&TextBetreten,
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&TextVerlassen,
        (nint)(delegate* unmanaged<nint, nint, byte*, int, int, void>)&TextVorlaeufig,
        (nint)(delegate* unmanaged<nint, nint, byte*, void>)&TextUebernehmen,
        (nint)(delegate* unmanaged<nint, nint, uint, uint, void>)&Leer2u,
        (nint)(delegate* unmanaged<nint, nint, uint, void>)&TextFertig);

    public static readonly unsafe nint* Puffer = Tabelle(
        (nint)(delegate* unmanaged<nint, nint, void>)&PufferFrei);

    /// <summary>
    /// Copies the entries into NativeMemory instead of a managed array because libwayland keeps the
    /// table address for the listener's whole life and the block must not move; the static readonly
    /// fields build each table once, at type initialization.
    /// </summary>
    private static unsafe nint* Tabelle(params ReadOnlySpan<nint> eintraege)
    {
        // Size is pointer size times count, e.g. 6 entries in a 64-bit process allocate 48 bytes.
        var tabelle = (nint*)NativeMemory.Alloc((nuint)(sizeof(nint) * eintraege.Length));
        for (var index = 0; index < eintraege.Length; index++)
        {
            tabelle[index] = eintraege[index];
        }

        return tabelle;
    }

    /// <summary>
    /// User data is a GCHandle turned into an IntPtr; 0 yields null, and the as cast yields null
    /// when the handle's target is another type, so a listener registered with the wrong owner
    /// silently drops its events.
    /// </summary>
    private static T? Ziel<T>(nint daten) where T : class
    {
        return daten == 0 ? null : GCHandle.FromIntPtr(daten).Target as T;
    }

    /// <summary>
    /// Registry, seat, input, output-scale, data-transfer and text-input listeners carry a
    /// WaylandVerbindung handle, while the window-related ones resolved through F carry a
    /// WaylandFenster handle.
    /// </summary>
    private static WaylandVerbindung? V(nint daten) => Ziel<WaylandVerbindung>(daten);

    private static WaylandFenster? F(nint daten) => Ziel<WaylandFenster>(daten);

    // --- wl_registry ------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static unsafe void RegistryGlobal(nint d, nint p, uint name, byte* schnittstelle, uint version)
    {
        // The try/catch in every handler is required: an exception escaping an
        // UnmanagedCallersOnly method cannot propagate through libwayland's native frames and ends
        // the process.
        try
        {
            // The interface name is a C string owned by libwayland and only valid during this
            // call, so it is converted at once, with 256 passed as the bound.
            V(d)?.Global(name, Textumwandlung.AusUtf8Zeiger(schnittstelle, 256), version);
        }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void RegistryEntfernt(nint d, nint p, uint name)
    {
        try { V(d)?.GlobalEntfernt(name); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- wl_callback ------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static void RueckrufFertig(nint d, nint p, uint zeit)
    {
        // Passes the wl_callback proxy p rather than the timestamp, so the window learns which
        // callback fired; zeit is dropped.
        try { F(d)?.RahmenFertig(p); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- xdg_wm_base ------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static unsafe void WmBasePing(nint d, nint p, uint serie)
    {
        try
        {
            // Answers the ping straight from the proxy without resolving user data, so it works
            // even when d is 0; the compositor expects a pong echoing the same serial to consider
            // the client responsive.
            nint proxy = p;
            const int pong = 3; // xdg_wm_base.pong
            var argument = WlArg.UInt(serie);
            Wayland.Sende(proxy, pong, (WlInterface*)null, new ReadOnlySpan<WlArg>(in argument), 0u, 0u);
        }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- xdg_surface / xdg_toplevel ---------------------------------------------

    [UnmanagedCallersOnly]
    private static void XdgSurfaceKonfiguriert(nint d, nint p, uint serie)
    {
        // The serial is what the matching ack_configure must echo, so it is forwarded unchanged.
        try { F(d)?.Konfiguriert(serie); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void ToplevelKonfiguriert(nint d, nint p, int breite, int hoehe, WlArray* zustaende)
    {
        try
        {
            // The states wl_array holds 32-bit values and reports its size in bytes; the count is
            // size / 4 capped at 64, e.g. 12 bytes give 3 states, 1000 bytes give 64, and a
            // 10-byte array gives 2. A null array or null data gives 0.
            nuint laenge = zustaende is null || zustaende->Daten is null
                ? 0u
                : Math.Min(zustaende->Groesse / sizeof(uint), 64);
            // The span views libwayland's memory without copying; it is only valid during this
            // callback, and as a ref struct it cannot be stored by the window.
            ReadOnlySpan<uint> werte = zustaende is null || zustaende->Daten is null
                ? ReadOnlySpan<uint>.Empty
                : new ReadOnlySpan<uint>(zustaende->Daten, (int)laenge);
            F(d)?.ToplevelKonfiguriert(breite, hoehe, werte);
        }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ToplevelSchliessen(nint d, nint p)
    {
        try { F(d)?.SchliessenVerlangt(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- Skalierung und Ausgabe -------------------------------------------------

    [UnmanagedCallersOnly]
    private static void FraktionalSkalierung(nint d, nint p, uint wert)
    {
        // The raw value is the scale times 120, e.g. 180 for 1.5, converted by
        // LinuxMass.AusFraktional.
        try { F(d)?.SetzeSkalierung(LinuxMass.AusFraktional(wert), true); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void OberflaecheBetreten(nint d, nint p, nint ausgabe)
    {
        // Enter and leave share AusgabeBetreten; the bool tells which, and the wl_output proxy
        // identifies the output.
        try { F(d)?.AusgabeBetreten(ausgabe, true); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void OberflaecheVerlassen(nint d, nint p, nint ausgabe)
    {
        try { F(d)?.AusgabeBetreten(ausgabe, false); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    /// <summary>
    /// Geometry and mode are ignored but keep their exact signatures, since libwayland calls them
    /// with these arguments.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void AusgabeGeometrie(nint d, nint p, int x, int y, int b, int h, int sub, byte* hersteller, byte* modell, int dreh)
    {
    }

    [UnmanagedCallersOnly]
    private static void AusgabeModus(nint d, nint p, uint flags, int b, int h, int frequenz)
    {
    }

    [UnmanagedCallersOnly]
    private static void AusgabeSkalierung(nint d, nint p, int faktor)
    {
        // Output listeners carry the connection handle, and p identifies which output's integer
        // scale changed.
        try { V(d)?.AusgabeSkalierung(p, faktor); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- Eingabe ----------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static void SitzFaehigkeiten(nint d, nint p, uint faehigkeiten)
    {
        // The capabilities bitmask has pointer 1, keyboard 2 and touch 4, so 3 means pointer and
        // keyboard without touch.
        try { V(d)?.SitzFaehigkeiten(faehigkeiten); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerBetreten(nint d, nint p, uint serie, nint flaeche, int x, int y)
    {
        // Coordinates arrive as wl_fixed_t values and go through LinuxZeiger.AusFixed; the surface
        // proxy identifies which window was entered.
        try { V(d)?.ZeigerBetreten(serie, flaeche, LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerVerlassen(nint d, nint p, uint serie, nint flaeche)
    {
        try { V(d)?.ZeigerVerlassen(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerBewegt(nint d, nint p, uint zeit, int x, int y)
    {
        try { V(d)?.ZeigerBewegt(LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerTaste(nint d, nint p, uint serie, uint zeit, uint taste, uint zustand)
    {
        // Button state 1 means pressed and 0 released; taste is a Linux input event code, and the
        // timestamp is dropped.
        try { V(d)?.ZeigerTaste(serie, taste, zustand == 1u); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerAchse(nint d, nint p, uint zeit, uint achse, int wert)
    {
        // Continuous axis values are wl_fixed_t and converted; the false flag separates them from
        // the raw value120 path below.
        try { V(d)?.ZeigerAchse(achse, LinuxZeiger.AusFixed(wert), false); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerAchse120(nint d, nint p, uint achse, int wert)
    {
        // axis_value120 values stay raw integers where 120 is one wheel detent, e.g. 240 for two
        // notches or 60 for half a notch on a high-resolution wheel.
        try { V(d)?.ZeigerAchse(achse, wert, true); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void ZeigerRahmen(nint d, nint p)
    {
        // frame ends a group of pointer events that belong together.
        try { V(d)?.ZeigerRahmen(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TastaturBelegung(nint d, nint p, uint format, int fd, uint groesse)
    {
        // The keymap arrives as a file descriptor plus its size in bytes; once received, the
        // descriptor belongs to this process and is handed on with format.
        try { V(d)?.TastaturBelegung(format, fd, groesse); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void TastaturBetreten(nint d, nint p, uint serie, nint flaeche, WlArray* tasten)
    {
        // The array of keys already held on enter is not forwarded.
        try { V(d)?.TastaturBetreten(serie, flaeche); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TastaturVerlassen(nint d, nint p, uint serie, nint flaeche)
    {
        try { V(d)?.TastaturVerlassen(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TastaturTaste(nint d, nint p, uint serie, uint zeit, uint taste, uint zustand)
    {
        // Key state 1 means pressed; the key is a Linux input event code, and the timestamp is
        // dropped.
        try { V(d)?.TastaturTaste(serie, taste, zustand == 1u); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TastaturModifikatoren(nint d, nint p, uint serie, uint gedrueckt, uint verriegelt, uint gesperrt, uint gruppe)
    {
        // The serial is dropped; the depressed, latched and locked modifier masks and the group
        // are forwarded.
        try { V(d)?.TastaturModifikatoren(gedrueckt, verriegelt, gesperrt, gruppe); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TastaturWiederholung(nint d, nint p, int rate, int verzoegerung)
    {
        // rate is repeats per second and verzoegerung the delay in milliseconds; a rate of 0 means
        // repeat is off.
        try { V(d)?.Wiederholung.Setze(rate, verzoegerung); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void BeruehrungAb(nint d, nint p, uint serie, uint zeit, nint flaeche, int id, int x, int y)
    {
        // Touch points are keyed by id across down, motion and up; only down names the surface.
        try { V(d)?.Beruehrung(EingabeArt.Zeigergedrueckt, flaeche, id, LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void BeruehrungAuf(nint d, nint p, uint serie, uint zeit, int id)
    {
        // up carries neither surface nor position, so 0 and NaN fill those slots.
        try { V(d)?.Beruehrung(EingabeArt.Zeigerlosgelassen, 0, id, double.NaN, double.NaN); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void BeruehrungBewegt(nint d, nint p, uint zeit, int id, int x, int y)
    {
        // motion carries no surface either, hence 0.
        try { V(d)?.Beruehrung(EingabeArt.Zeigerbewegt, 0, id, LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void BeruehrungAbbruch(nint d, nint p)
    {
        // cancel means the compositor took over every current touch point.
        try { V(d)?.BeruehrungAbbruch(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenAngebot(nint d, nint p, nint angebot)
    {
        // data_offer announces a new offer object ahead of its mime type events, which AngebotTyp
        // receives with p set to that offer.
        try { V(d)?.NeuesAngebot(angebot); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenBetreten(nint d, nint p, uint serie, nint flaeche, int x, int y, nint angebot)
    {
        // angebot may be 0 when the drag carries no data.
        try { V(d)?.ZiehenBetreten(serie, flaeche, LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y), angebot); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenVerlassen(nint d, nint p)
    {
        try { V(d)?.ZiehenVerlassen(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenBewegt(nint d, nint p, uint zeit, int x, int y)
    {
        try { V(d)?.ZiehenBewegt(LinuxZeiger.AusFixed(x), LinuxZeiger.AusFixed(y)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenAbgelegt(nint d, nint p)
    {
        try { V(d)?.ZiehenAbgelegt(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void AngebotQuellAktionen(nint d, nint p, uint aktionen)
    {
        // p is the offer whose source actions are reported, as a bitmask of copy, move and ask.
        try { V(d)?.AngebotQuellAktionen(p, aktionen); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void QuelleFertig(nint d, nint p)
    {
        // dnd_finished for source p.
        try { V(d)?.QuelleFertig(p); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void QuelleAktion(nint d, nint p, uint aktion)
    {
        // Reports the action the compositor chose for source p.
        try { V(d)?.QuelleAktion(p, aktion); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void DatenAuswahl(nint d, nint p, nint angebot)
    {
        // selection gives the clipboard offer, or 0 when the selection was cleared.
        try { V(d)?.Auswahl(angebot); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void AngebotTyp(nint d, nint p, byte* mime)
    {
        // Called once per mime type of offer p; the string is converted during the call with 256
        // as the bound.
        try { V(d)?.AngebotTyp(p, Textumwandlung.AusUtf8Zeiger(mime, 256)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void QuelleSenden(nint d, nint p, byte* mime, int fd)
    {
        // send asks source p to write the data for mime into fd; the descriptor belongs to this
        // process after the event.
        try { V(d)?.QuelleSenden(p, Textumwandlung.AusUtf8Zeiger(mime, 256), fd); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void QuelleAbgebrochen(nint d, nint p)
    {
        // cancelled tells that source p is no longer used.
        try { V(d)?.QuelleAbgebrochen(p); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- Texteingabe ------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static void TextBetreten(nint d, nint p, nint flaeche)
    {
        // Text-input listeners carry the connection handle, and flaeche identifies the focused
        // surface.
        try { V(d)?.TextBetreten(flaeche); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TextVerlassen(nint d, nint p, nint flaeche)
    {
        try { V(d)?.TextVerlassen(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void TextVorlaeufig(nint d, nint p, byte* text, int anfang, int ende)
    {
        // A null text clears the preedit, so null is passed through rather than converted; 16384
        // is the bound, and only the cursor start is forwarded while ende is dropped.
        try { V(d)?.TextZustand.Vorlaeufig(text is null ? null : Textumwandlung.AusUtf8Zeiger(text, 16384), anfang); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void TextUebernehmen(nint d, nint p, byte* text)
    {
        // A null commit string is passed through as null.
        try { V(d)?.TextZustand.Uebernimm(text is null ? null : Textumwandlung.AusUtf8Zeiger(text, 16384)); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    [UnmanagedCallersOnly]
    private static void TextFertig(nint d, nint p, uint serie)
    {
        // done closes a batch of text-input events; the serial is dropped.
        try { V(d)?.TextFertig(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // --- Puffer -----------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static void PufferFrei(nint d, nint p)
    {
        // Buffer listeners carry a WaylandPuffer handle; release means the compositor no longer
        // reads the buffer, so it can be reused.
        try { Ziel<WaylandPuffer>(d)?.Freigegeben(); }
        catch (Exception ausnahme) { Ausnahmefalle.Merke(ausnahme); }
    }

    // Platzhalter für Ereignisse, die diese Implementierung bewusst ignoriert; sie
    // belegen die Tabelle vollständig, ohne dass ungebundene Rückrufe abstürzen.
    [UnmanagedCallersOnly] private static void Leer0(nint d, nint p) { }
    [UnmanagedCallersOnly] private static void Leer1i(nint d, nint p, int a) { }
    [UnmanagedCallersOnly] private static void Leer1u(nint d, nint p, uint a) { }
    [UnmanagedCallersOnly] private static unsafe void Leer1s(nint d, nint p, byte* a) { }
    /// <summary>
    /// Shared by every ignored event with two uint arguments, e.g. axis_stop and
    /// delete_surrounding_text.
    /// </summary>
    [UnmanagedCallersOnly] private static void Leer2u(nint d, nint p, uint a, uint b) { }
    [UnmanagedCallersOnly] private static void Leer2i(nint d, nint p, int a, int b) { }
    [UnmanagedCallersOnly] private static void Leer3i(nint d, nint p, int a, int b, int c) { }
    [UnmanagedCallersOnly] private static void Leer1u1i(nint d, nint p, uint a, int b) { }
    [UnmanagedCallersOnly] private static void Leer1u2i(nint d, nint p, uint a, int b, int c) { }
}
