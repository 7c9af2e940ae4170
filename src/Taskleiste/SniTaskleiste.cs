/*
 * Publishes tray icons on D-Bus as StatusNotifierItem objects, each with a dbusmenu context menu.
 * Every icon passed to Zeige becomes an Eintrag with its own bus name made from the process id and
 * a counter. Once the connection has a name, that name is requested and, if the watcher is known
 * to be present, registered with it. The watcher's presence comes from a NameHasOwner reply and
 * later NameOwnerChanged signals. Incoming calls are matched to an entry by destination, checked
 * against a signature table, then dispatched by object path to the item or menu handler. All
 * outgoing bodies are built in the one shared writer _w, which each builder clears first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux.Taskleiste;

/// <summary>
/// Die Taskleiste als StatusNotifierItem (org.kde.StatusNotifierItem 1).
/// </summary>
internal sealed partial class SniTaskleiste : ITaskleistendienst, IDisposable
{
    /// <summary>Der Halter der Symbole.</summary>
    public const string Watcher = "org.kde.StatusNotifierWatcher";
    /// <summary>Dessen Pfad.</summary>
    public const string WatcherPfad = "/StatusNotifierWatcher";
    /// <summary>Die Schnittstelle eines Symbols.</summary>
    public const string Element = "org.kde.StatusNotifierItem";
    /// <summary>Die Schnittstelle seines Menüs.</summary>
    public const string Menue = "com.canonical.dbusmenu";
    /// <summary>Die Eigenschaften nach org.freedesktop.DBus.Properties.</summary>
    public const string Eigenschaften = "org.freedesktop.DBus.Properties";
    /// <summary>Der feste Pfad eines Symbols.</summary>
    public const string ElementPfad = "/StatusNotifierItem";
    /// <summary>Der feste Pfad des Menüs.</summary>
    public const string MenuePfad = "/MenuBar";
    /// <summary>Wie viele Symbole der Dienst höchstens zeigt.</summary>
    public const int MaxSymbole = 64;
    /// <summary>Die größte Seitenlänge eines Bildes.</summary>
    public const int MaxBild = 256;

    // ------------------------------------------------------------------

    private const string Busdienst = "org.freedesktop.DBus";
    private const string BusPfad = "/org/freedesktop/DBus";
    /// <summary>
    /// Limits NameOwnerChanged delivery to changes of the watcher name; Signal still checks the
    /// name itself.
    /// </summary>
    private const string WatcherRegel =
        "type='signal',sender='org.freedesktop.DBus',interface='org.freedesktop.DBus',member='NameOwnerChanged',arg0='org.kde.StatusNotifierWatcher'";
    /// <summary>
    /// Depth used by GetLayout when the caller passes a negative depth, so an unlimited request
    /// still stops after 32 levels.
    /// </summary>
    private const int MenuItemTiefe = 32;
    /// <summary>
    /// Counts the first RegisterStatusNotifierItem call too, so with the default there are at most
    /// 10 calls per Melde.
    /// </summary>
    private const int MaxMeldeversuche = 10;
    /// <summary>
    /// Property names answered by GetAll on the item interface, in this order; each is written by
    /// Symboleigenschaft.
    /// </summary>
    private static readonly string[] SymbolNamen =
    {
        "Category", "Id", "Title", "Status", "WindowId", "IconName", "IconPixmap",
        "OverlayIconName", "AttentionIconName", "ToolTip", "ItemIsMenu", "Menu",
    };
    /// <summary>
    /// Property names answered by GetAll on the menu interface, each written by Menueeigenschaft.
    /// </summary>
    private static readonly string[] MenueNamen = { "Version", "TextDirection", "Status", "IconThemePath" };

    private readonly DBusVerbindung _bus;
    private readonly int _pid;
    /// <summary>
    /// Keyed by reference identity, so two TrayIcon objects that compare equal still get separate
    /// entries and bus names.
    /// </summary>
    private readonly Dictionary<TrayIcon, Eintrag> _symbole = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Shared body builder; each use starts with Leere and hands the writer to the bus before any
    /// later step clears it again.
    /// </summary>
    private readonly DBusSchreiber _w = new();
    /// <summary>
    /// Last known presence of the watcher, set only by SetzeWatcher.
    /// </summary>
    private bool _watcher;
    /// <summary>
    /// Suffix for the next entry's bus name; it only grows, so a removed icon's number is not
    /// reused.
    /// </summary>
    private uint _naechste = 1;
    /// <summary>
    /// Set by Dispose, after which Zeige ignores every call.
    /// </summary>
    private bool _entsorgt;

    /// <summary>Hängt die Taskleiste an den Bus.</summary>
    public SniTaskleiste(DBusVerbindung bus, int pid)
    {
        _bus = bus;
        _pid = pid;
        // These three handlers are removed again in Dispose.
        bus.Aufruf += Aufruf;
        bus.Signal += Signal;
        bus.Bereit += Frage;
        // Hängt der Bus bereits am Namen, ist das Fragen jetzt nachzuholen.
        if (bus.Name is not null)
        {
            Frage();
        }
    }

    /// <summary>Ob der Halter da ist.</summary>
    public bool KannSymbole => _watcher && !_bus.Geschlossen;

    /// <summary>
    /// Called when the bus raises Bereit, or from the constructor if the connection already has a
    /// name.
    /// </summary>
    private void Frage()
    {
        // Icons shown before the bus was ready take their names now.
        foreach (var e in _symbole.Values)
        {
            // On this first pass _watcher is usually still false, so Beantrage only requests
            // names; registration follows when the NameHasOwner reply reaches SetzeWatcher.
            Beantrage(e);
        }

        // Die Antwort der Rundfrage trifft erst nach diesem Kommandoauftrag ein.
        _w.Leere();
        _w.String(WatcherRegel);
        // Sent without a reply handler; only the subscription matters.
        _bus.Rufe(Busdienst, BusPfad, Busdienst, "AddMatch", "s", _w);

        _w.Leere();
        _w.String(Watcher);
        _bus.Rufe(Busdienst, BusPfad, Busdienst, "NameHasOwner", "s", _w, Antwort =>
        {
            // Error replies or an unexpected body leave _watcher unchanged.
            if (Antwort.Art != DBusArt.Antwort || Antwort.Signatur != "b")
            {
                return;
            }
            var l = Antwort.Leser();
            SetzeWatcher(l.Bool());
        });
    }

    /// <summary>
    /// NameOwnerChanged carries name, old owner and new owner; an empty new owner means the name
    /// was released, e.g. (watcher, ":1.5", "") sets _watcher to false.
    /// </summary>
    private void Signal(DBusNachricht n)
    {
        if (n.Schnittstelle != Busdienst || n.Methode != "NameOwnerChanged" || n.Signatur != "sss")
        {
            return;
        }
        var l = n.Leser();
        if (l.String() != Watcher)
        {
            return;
        }
        // The old owner is read only to move past it.
        l.String();
        var neuer = l.String();
        SetzeWatcher(neuer.Length > 0);
    }

    /// <summary>
    /// Losing the watcher only clears the flag; entries keep their names. Each report of presence
    /// registers every entry again, even if the watcher was already known.
    /// </summary>
    private void SetzeWatcher(bool da)
    {
        _watcher = da;
        if (!da)
        {
            return;
        }
        // Der Watcher ist neu da; alle Symbole melden sich bei ihm.
        foreach (var stelle in _symbole.Values)
        {
            Melde(stelle);
        }
    }

    /// <summary>
    /// Registers the entry by sending its own bus name as the service argument.
    /// </summary>
    private void Melde(Eintrag e, int versuche = MaxMeldeversuche)
    {
        _w.Leere();
        _w.String(e.Name);
        // A watcher that has just taken its name may not serve its object yet (status-notifier-watcher
        // exports it only after a call of its own), so a refused registration is tried again.
        _bus.Rufe(Watcher, WatcherPfad, Watcher, "RegisterStatusNotifierItem", "s", _w, antwort =>
        {
            // A retry runs at once, without delay, and only while attempts remain, the watcher is
            // still known and the entry has not been removed by Entferne.
            if (antwort.Art == DBusArt.Fehler && versuche > 1 && _watcher && _symbole.ContainsValue(e))
            {
                Melde(e, versuche - 1);
            }
        });
    }

    // ------------------------------------------------------------------

    /// <summary>Zeigt das Symbol an, oder ändert sein Bild, Tooltip oder Menü.</summary>
    public void Zeige(TrayIcon symbol)
    {
        // Null throws; after Dispose or on a closed bus the call is ignored.
        ArgumentNullException.ThrowIfNull(symbol);
        if (_entsorgt || _bus.Geschlossen)
        {
            return;
        }

        if (!_symbole.TryGetValue(symbol, out var e))
        {
            // With 64 entries a new icon is dropped silently; it appears only if Zeige is called
            // for it again after a removal.
            if (_symbole.Count >= MaxSymbole)
            {
                return;
            }
            // For example, pid 4321 and counter 3 give "org.kde.StatusNotifierItem-4321-3".
            e = new Eintrag($"{Element}-{_pid.ToString(CultureInfo.InvariantCulture)}-{_naechste++.ToString(CultureInfo.InvariantCulture)}");
            Uebernimm(e, symbol);
            _symbole[symbol] = e;
            // Before Hello has been answered the connection is still logging in, and the daemon does
            // not take a message sent now as one; Frage requests the name once the bus is ready.
            if (_bus.Name is not null)
            {
                Beantrage(e);
            }
            return;
        }

        // The changes are found before Uebernimm overwrites the stored image, tooltip and menu.
        var neuesBild = e.Bild != symbol.Icon;
        var neuerTipp = e.Tooltip != symbol.ToolTipText;
        var neuesMenue = e.Menu != symbol.Menu;
        Uebernimm(e, symbol);
        // Not yet on the bus, nobody has seen the old state.
        if (_bus.Name is null)
        {
            return;
        }

        if (neuesBild)
        {
            // These signals carry no arguments; hosts re-read the properties with Get.
            _bus.SendeSignal(ElementPfad, Element, "NewIcon");
        }
        if (neuerTipp)
        {
            _bus.SendeSignal(ElementPfad, Element, "NewTitle");
            _bus.SendeSignal(ElementPfad, Element, "NewToolTip");
        }
        if (neuesMenue)
        {
            // LayoutUpdated with parent 0 marks the whole tree from the root as stale. Neuplan may
            // raise the revision again at the next root GetLayout if the built plan differs.
            e.Revision++;
            _w.Leere();
            _w.UInt32(e.Revision);
            _w.Int32(0);
            _bus.SendeSignal(MenuePfad, Menue, "LayoutUpdated", "ui", _w);
        }
    }

    /// <summary>
    /// Requests the entry's bus name without a reply handler, then registers at once if the watcher
    /// is known; otherwise SetzeWatcher does it later.
    /// </summary>
    private void Beantrage(Eintrag e)
    {
        _w.Leere();
        _w.String(e.Name);
        // Kein Diebstahl, und keine Warteschlange bei vergebenem Namen.
        _w.UInt32(4);
        _bus.Rufe(Busdienst, BusPfad, Busdienst, "RequestName", "su", _w);

        if (_watcher)
        {
            Melde(e);
        }
    }

    /// <summary>
    /// Pixmap runs only when the image reference changes, so repeated Zeige calls with the same
    /// image do not scale it again. A null image leaves empty pixels and 0×0.
    /// </summary>
    private static void Uebernimm(Eintrag e, TrayIcon symbol)
    {
        if (e.Bild != symbol.Icon)
        {
            e.Bild = symbol.Icon;
            (e.Pixel, e.Breite, e.Hoehe) = symbol.Icon is { } b ? Pixmap(b) : (Array.Empty<byte>(), 0, 0);
        }
        e.Tooltip = symbol.ToolTipText;
        e.Menu = symbol.Menu;
    }

    /// <summary>Räumt das Symbol weg.</summary>
    public void Entferne(TrayIcon symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Removing before the bus has a name skips ReleaseName, because Beantrage never ran then.
        // Removal also stops pending Melde retries.
        if (!_symbole.Remove(symbol, out var e) || _bus.Name is null)
        {
            return;
        }
        _w.Leere();
        _w.String(e.Name);
        _bus.Rufe(Busdienst, BusPfad, Busdienst, "ReleaseName", "s", _w);
    }

    /// <summary>Wandelt ein Bild in ARGB-Rohzeilen um, verkleinert auf höchstens <see cref="MaxBild"/> je Seite.</summary>
    internal static (byte[] Pixel, int Breite, int Hoehe) Pixmap(BitmapSource bild)
    {
        // Scales with nearest-neighbour sampling and writes alpha, red, green, blue per pixel, row
        // by row. Source pixels are uints with alpha in the top byte. A size of zero or less gives
        // an empty result.
        int br = bild.PixelWidth;
        int hö = bild.PixelHeight;
        if (br <= 0 || hö <= 0)
        {
            return (Array.Empty<byte>(), 0, 0);
        }
        // For 512×256, f = 256/512 = 0.5, giving 256×128, and target x = 10 samples source x =
        // 10·512/256 = 20. Max(1, …) keeps an extreme shape like 1000×1 at least one pixel high.
        double f = Math.Min(1.0, (double)MaxBild / Math.Max(br, hö));
        int b = Math.Max(1, (int)(br * f));
        int h = Math.Max(1, (int)(hö * f));
        var daten = bild.Pixels;
        var roh = new byte[b * h * 4];
        for (int y = 0; y < h; y++)
        {
            // The long product avoids int overflow; Min keeps the index inside the source.
            int qy = Math.Min(hö - 1, (int)((long)y * hö / h));
            for (int x = 0; x < b; x++)
            {
                uint px = daten[qy * br + Math.Min(br - 1, (int)((long)x * br / b))];
                uint a = px >> 24;
                int i = (y * b + x) * 4;
                roh[i] = (byte)a;
                // Fully transparent pixels keep colour bytes of 0 from the new array.
                if (a != 0)
                {
                    // Die Farben sind vormultipliziert; sie werden durch Alpha geteilt.
                    roh[i + 1] = (byte)Math.Min(255, (((px >> 16) & 0xFF) * 255 + a / 2) / a);
                    roh[i + 2] = (byte)Math.Min(255, (((px >> 8) & 0xFF) * 255 + a / 2) / a);
                    roh[i + 3] = (byte)Math.Min(255, ((px & 0xFF) * 255 + a / 2) / a);
                }
            }
        }
        return (roh, b, h);
    }

    // Das Symbol und seine Leiste

    private (TrayIcon Symbol, Eintrag Stelle)? Finde(string? ziel)
    {
        // Matches the call's destination against each entry's own bus name.
        foreach (var (symbol, e) in _symbole)
        {
            if (e.Name == ziel)
            {
                return (symbol, e);
            }
        }
        // Ein einziges Symbol nimmt auch Anrufe ohne Ziel oder an den eigenen Busnamen an.
        if (_symbole.Count == 1 && (ziel is null || ziel == _bus.Name))
        {
            foreach (var (symbol, e) in _symbole)
            {
                return (symbol, e);
            }
        }
        return null;
    }

    /// <summary>Nimmt jeden Aufruf an die Verbindung an: Symbol und Menü bekommen ihn, alles andere einen Fehler.</summary>
    private void Aufruf(DBusNachricht n)
    {
        // Checks run in order: destination, known method, signature, then path. A
        // DBusFormatException from reading arguments becomes InvalidArgs.
        try
        {
            if (Finde(n.Ziel) is not (var symbol, var e))
            {
                _bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownObject", $"Kein Symbol unter {n.Ziel}.");
                return;
            }
            // Missing path, interface or member count as empty strings, which no table entry
            // matches, so they end in UnknownMethod.
            var erwartet = Erwartet(n.Pfad ?? "", n.Schnittstelle ?? "", n.Methode ?? "");
            if (erwartet is null)
            {
                _bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownMethod", $"{n.Pfad} kennt {n.Schnittstelle}.{n.Methode} nicht.");
                return;
            }
            if (erwartet != n.Signatur)
            {
                _bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs", $"{n.Methode} erwartet „{erwartet}“, bekam „{n.Signatur}“.");
                return;
            }
            switch (n.Pfad)
            {
                case ElementPfad: Symbolaufruf(n, symbol, e); break;
                case MenuePfad: Menueaufruf(n, e); break;
                // Reached when a Properties call names a path other than the two fixed ones, since
                // Erwartet accepts Properties on any path.
                default: _bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownObject", $"Kein Objekt unter {n.Pfad}."); break;
            }
        }
        catch (DBusFormatException fehler)
        {
            _bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs", fehler.Message);
        }
    }

    /// <summary>
    /// Returns the argument signature a call must carry, or null for an unknown call. Properties
    /// Set is not listed and so gets UnknownMethod.
    /// </summary>
    private static string? Erwartet(string pfad, string schnittstelle, string methode)
    {
        if (schnittstelle == Eigenschaften)
        {
            return methode switch
            {
                "Get" => "ss",
                "GetAll" => "s",
                _ => null,
            };
        }
        return pfad switch
        {
            ElementPfad when schnittstelle == Element => methode switch
            {
                "Activate" or "SecondaryActivate" or "ContextMenu" => "ii",
                "Scroll" => "is",
                _ => null,
            },
            MenuePfad when schnittstelle == Menue => methode switch
            {
                "GetLayout" => "iias",
                "GetGroupProperties" => "aias",
                "GetProperty" => "is",
                "Event" => "isvu",
                "EventGroup" => "a(isvu)",
                "AboutToShow" => "i",
                "AboutToShowGroup" => "ai",
                _ => null,
            },
            _ => null,
        };
    }

    private void Symbolaufruf(DBusNachricht n, TrayIcon symbol, Eintrag e)
    {
        var w = _w;
        w.Leere();
        // An unknown interface in GetAll gives an empty array, not an error. SecondaryActivate,
        // ContextMenu and Scroll only get an empty reply.
        switch (n.Schnittstelle, n.Methode)
        {
            case (Eigenschaften, "Get"):
            {
                var l = n.Leser();
                var schnittstelle = l.String();
                var name = l.String();
                // Symboleigenschaft runs only for the item interface and writes nothing when it
                // returns false.
                if (schnittstelle != Element || !Symboleigenschaft(w, e, name))
                {
                    _bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownProperty", $"{schnittstelle}.{name} gibt es nicht.");
                    return;
                }
                _bus.Antworte(n, "v", w);
                break;
            }
            case (Eigenschaften, "GetAll"):
            {
                // Dictionary entries are structs, so the array is aligned to 8.
                var lage = w.BeginneFeld(8);
                if (n.Leser().String() == Element)
                {
                    foreach (var name in SymbolNamen)
                    {
                        w.Struktur();
                        w.String(name);
                        Symboleigenschaft(w, e, name);
                    }
                }
                w.BeendeFeld(lage);
                _bus.Antworte(n, "a{sv}", w);
                break;
            }
            case (Element, "Activate"):
                // The reply goes out before MeldeKlick, so a click handler that reuses _w, for
                // example through Zeige, cannot spoil it.
                _bus.Antworte(n, "");
                symbol.MeldeKlick();
                break;
            default:
                _bus.Antworte(n, "");
                break;
        }
    }

    /// <summary>
    /// Each case writes one variant, a type signature then its value; unknown names write nothing
    /// and return false.
    /// </summary>
    private bool Symboleigenschaft(DBusSchreiber w, Eintrag e, string name)
    {
        switch (name)
        {
            case "Category": w.VarianteString("ApplicationStatus"); return true;
            case "Id": w.VarianteString(e.Name); return true;
            case "Title": w.VarianteString(e.Tooltip); return true;
            case "Status": w.VarianteString("Active"); return true;
            // Es gibt kein zugeordnetes Fenster.
            case "WindowId": w.VarianteInt32(0); return true;
            // Das Symbol liegt nur als Rohzeilen vor, nicht als Datei im Themenweg.
            case "IconName" or "OverlayIconName" or "AttentionIconName": w.VarianteString(""); return true;
            case "ItemIsMenu": w.VarianteBool(false); return true;
            case "Menu":
                // Every entry names the same fixed menu path; callers reach the right menu through
                // the entry's bus name.
                w.Signatur("o");
                w.Pfad(MenuePfad);
                return true;
            case "IconPixmap":
                w.Signatur("a(iiay)");
                Pixmaps(w, e);
                return true;
            case "ToolTip":
                // The struct is icon name, icon pixmaps, title and description; only the title is
                // filled, with the tooltip text.
                w.Signatur("(sa(iiay)ss)");
                w.Struktur();
                w.String("");
                var struktur = w.BeginneFeld(8);  // kein eigenes Bild
                w.BeendeFeld(struktur);
                w.String(e.Tooltip);
                w.String("");
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes an array of (width, height, bytes): empty when there is no image, one element
    /// otherwise. Structs align to 8, the byte array to 1.
    /// </summary>
    private static void Pixmaps(DBusSchreiber w, Eintrag e)
    {
        var feld = w.BeginneFeld(8);
        if (e.Pixel.Length > 0)
        {
            w.Struktur();
            w.Int32(e.Breite);
            w.Int32(e.Hoehe);
            var lage = w.BeginneFeld(1);
            w.Bytes(e.Pixel);
            w.BeendeFeld(lage);
        }
        w.BeendeFeld(feld);
    }

    private void Menueaufruf(DBusNachricht n, Eintrag e)
    {
        var w = _w;
        w.Leere();
        switch (n.Schnittstelle, n.Methode)
        {
            case (Eigenschaften, "Get"):
            {
                var l = n.Leser();
                var schnittstelle = l.String();
                var name = l.String();
                if (schnittstelle != Menue || !Menueeigenschaft(w, name))
                {
                    _bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownProperty", $"{schnittstelle}.{name} gibt es nicht.");
                    return;
                }
                _bus.Antworte(n, "v", w);
                break;
            }
            case (Eigenschaften, "GetAll"):
            {
                var lage = w.BeginneFeld(8);
                if (n.Leser().String() == Menue)
                {
                    foreach (var name in MenueNamen)
                    {
                        w.Struktur();
                        w.String(name);
                        Menueeigenschaft(w, name);
                    }
                }
                w.BeendeFeld(lage);
                _bus.Antworte(n, "a{sv}", w);
                break;
            }
            case (Menue, "GetLayout"):
            {
                var l = n.Leser();
                // The arguments are parent id and depth. The property-name list is not read, so
                // each node carries its full property list.
                int stelle = l.Int32();
                int tiefe = l.Int32();
                // Nur die Anfrage nach der Wurzel baut den Plan neu.
                if (stelle == 0)
                {
                    // A subtree request uses the plan from the last root request; before any root
                    // request the plan is empty and every nonzero id ends in InvalidArgs.
                    Neuplan(e);
                }
                w.UInt32(e.Revision);
                if (stelle == 0)
                {
                    Knoten(w, 0, null, e.Plan, tiefe < 0 ? MenuItemTiefe : tiefe);
                }
                else if (Wellavik.UI.Dienste.NativesMenue.Finde(e.Plan, stelle) is { } eintrag)
                {
                    Knoten(w, eintrag.Id, eintrag, eintrag.Unter, tiefe < 0 ? MenuItemTiefe : tiefe);
                }
                else
                {
                    _bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs", $"Kein Eintrag {stelle}.");
                    return;
                }
                _bus.Antworte(n, "u(ia{sv}av)", w);
                break;
            }
            case (Menue, "GetGroupProperties"):
            {
                var l = n.Leser();
                var wahl = new List<int>();
                // Feld returns the end position of the int32 array; at most 4096 ids are taken,
                // and an empty list means every id in the plan.
                var ende = l.Feld(4);
                while (l.Stelle < ende && wahl.Count < 4096)
                {
                    wahl.Add(l.Int32());
                }
                var feld = w.BeginneFeld(8);
                foreach (var id in wahl.Count > 0 ? wahl : AlleIds(e.Plan))
                {
                    // Ids not in the plan are left out of the reply without error.
                    if (Wellavik.UI.Dienste.NativesMenue.Finde(e.Plan, id) is { } eintrag)
                    {
                        w.Struktur();
                        w.Int32(id);
                        Eigenschaftsliste(w, eintrag);
                    }
                }
                w.BeendeFeld(feld);
                _bus.Antworte(n, "a(ia{sv})", w);
                break;
            }
            case (Menue, "GetProperty"):
            {
                var l = n.Leser();
                var id = l.Int32();
                var name = l.String();
                // Also fails for a property left at its default, such as "enabled" on an enabled
                // entry, because EintragsEigenschaft writes only properties that apply.
                if (Wellavik.UI.Dienste.NativesMenue.Finde(e.Plan, id) is not { } eintrag || !EintragsEigenschaft(w, eintrag, name))
                {
                    _bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs", $"Keine Eigenschaft {name} an {id}.");
                    return;
                }
                _bus.Antworte(n, "v", w);
                break;
            }
            case (Menue, "Event"):
            {
                var l = n.Leser();
                var id = l.Int32();
                var ereignis = l.String();
                // Replies before Waehle runs; events other than "clicked" are accepted and
                // ignored.
                _bus.Antworte(n, "");
                if (ereignis == "clicked" && Wellavik.UI.Dienste.NativesMenue.Finde(e.Plan, id) is { } klick)
                {
                    klick.Waehle();
                }
                break;
            }
            case (Menue, "EventGroup"):
            {
                var l = n.Leser();
                var wahl = new List<int>();
                // Each (isvu) element is a struct aligned to 8; the variant data and the timestamp
                // are skipped, and at most 4096 events are read.
                var ende = l.Feld(8);
                int n2 = 0;
                while (l.Stelle < ende && n2++ < 4096)
                {
                    l.Struktur();
                    var id = l.Int32();
                    var ereignis = l.String();
                    l.Ueberspringe("v");
                    l.UInt32();
                    if (ereignis == "clicked")
                    {
                        wahl.Add(id);
                    }
                }
                // The reply is an empty list of failed ids; the clicked entries are chosen only
                // after it has been sent.
                var feld = w.BeginneFeld(4);
                w.BeendeFeld(feld);
                _bus.Antworte(n, "ai", w);
                foreach (var id in wahl)
                {
                    Wellavik.UI.Dienste.NativesMenue.Finde(e.Plan, id)?.Waehle();
                }
                break;
            }
            case (Menue, "AboutToShow"):
                // False tells the caller that no layout update is needed.
                w.Bool(false);
                _bus.Antworte(n, "b", w);
                break;
            default:
            {
                // Reached only by AboutToShowGroup, which gets two empty id arrays, for updates
                // needed and unknown ids.
                var a = w.BeginneFeld(4);
                w.BeendeFeld(a);
                var b = w.BeginneFeld(4);
                w.BeendeFeld(b);
                _bus.Antworte(n, "aiai", w);
                break;
            }
        }
    }

    private static bool Menueeigenschaft(DBusSchreiber w, string name)
    {
        switch (name)
        {
            // Reports dbusmenu protocol version 3.
            case "Version": w.Signatur("u"); w.UInt32(3); return true;
            case "TextDirection": w.VarianteString("ltr"); return true;
            case "Status": w.VarianteString("normal"); return true;
            case "IconThemePath":
                w.Signatur("as");
                var feld = w.BeginneFeld(4);
                w.BeendeFeld(feld);
                return true;
        }
        return false;
    }

    // ------------------------------------------------------------------

    private static void Neuplan(Eintrag e)
    {
        // Rebuilds the plan from the current ContextMenu and raises the revision only if its
        // content differs, so repeated root requests on an unchanged menu keep the same revision.
        var plan = Wellavik.UI.Dienste.NativesMenue.Aus(e.Menu);
        if (!Gleich(e.Plan, plan))
        {
            e.Revision++;
        }
        e.Plan = plan;
    }

    private static bool Gleich(IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> a, IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> b)
    {
        // Compares position by position and recurses into Unter, so any difference at any level,
        // including a reordering, counts as a change.
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            if (x.Id != y.Id || x.Text != y.Text || x.IstTrenner != y.IstTrenner || x.IsEnabled != y.IsEnabled
                || x.IsCheckable != y.IsCheckable || x.IsChecked != y.IsChecked || !Gleich(x.Unter, y.Unter))
            {
                return false;
            }
        }
        return true;
    }

    private static List<int> AlleIds(IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> plan)
    {
        // Collects ids depth-first, each parent before its children.
        var ids = new List<int>();
        void Sammle(IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> ebene)
        {
            foreach (var e in ebene)
            {
                ids.Add(e.Id);
                Sammle(e.Unter);
            }
        }
        Sammle(plan);
        return ids;
    }

    /// <summary>Ein Knoten nach layout/node (ia{sv}av).</summary>
    private static void Knoten(DBusSchreiber w, int id, Wellavik.UI.Dienste.NativerMenueeintrag? eintrag, IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> kinder, int tiefe)
    {
        // At depth 0 the node is written with an empty child array; each level passes depth − 1.
        // For example, depth 1 at the root gives the top entries, each with no children.
        w.Struktur();
        w.Int32(id);
        // Die Wurzel hat keinen Eintrag; sie kennzeichnet nur ihr Untermenü.
        if (eintrag is null)
        {
            // The root's property map is empty unless it has children.
            var ohn = w.BeginneFeld(8);
            if (kinder.Count > 0)
            {
                w.Struktur();
                w.String("children-display");
                w.VarianteString("submenu");
            }
            w.BeendeFeld(ohn);
        }
        else
        {
            Eigenschaftsliste(w, eintrag);
        }

        // Die Kinder gehen als Varianten in den Antwortkörper.
        var unter = w.BeginneFeld(1);
        if (tiefe > 0)
        {
            foreach (var kind in kinder)
            {
                w.Signatur("(ia{sv}av)");
                Knoten(w, kind.Id, kind, kind.Unter, tiefe - 1);
            }
        }
        w.BeendeFeld(unter);
    }

    private static void Eigenschaftsliste(DBusSchreiber w, Wellavik.UI.Dienste.NativerMenueeintrag e)
    {
        // Lists only properties for which Gilt holds, leaving dbusmenu defaults out; "enabled"
        // appears only for a disabled entry, with the value false.
        var feld = w.BeginneFeld(8);
        foreach (var name in EintragsNamen)
        {
            if (!Gilt(e, name))
            {
                continue;
            }
            w.Struktur();
            w.String(name);
            EintragsEigenschaft(w, e, name);
        }
        w.BeendeFeld(feld);
    }

    /// <summary>
    /// Says whether a property differs from its default and must be sent. Separators get only
    /// "type"; other entries get "label".
    /// </summary>
    private static bool Gilt(Wellavik.UI.Dienste.NativerMenueeintrag e, string name) => name switch
    {
        "type" => e.IstTrenner,
        "label" => !e.IstTrenner,
        "enabled" => !e.IsEnabled && !e.IstTrenner,
        "toggle-type" or "toggle-state" => e.IsCheckable,
        "children-display" => e.Unter.Count > 0,
        _ => false,
    };

    /// <summary>
    /// This order sets the order of the properties in each map.
    /// </summary>
    private static readonly string[] EintragsNamen = { "type", "label", "enabled", "toggle-type", "toggle-state", "children-display" };

    private static bool EintragsEigenschaft(DBusSchreiber w, Wellavik.UI.Dienste.NativerMenueeintrag e, string name)
    {
        if (!Gilt(e, name))
        {
            return false;
        }
        switch (name)
        {
            case "type": w.VarianteString("separator"); break;
            case "label": w.VarianteString(e.Text); break;
            case "enabled": w.VarianteBool(false); break;
            case "toggle-type": w.VarianteString("checkmark"); break;
            case "toggle-state": w.VarianteInt32(e.IsChecked ? 1 : 0); break;
            // Only "children-display" reaches here, since Gilt rejects every name not handled
            // above.
            default: w.VarianteString("submenu"); break;
        }
        return true;
    }

    // ------------------------------------------------------------------

    /// <inheritdoc />
    public void Dispose()
    {
        // A second call does nothing.
        if (_entsorgt)
        {
            return;
        }
        // Keys are copied first because Entferne removes from the dictionary while it is being
        // walked.
        foreach (var symbol in _symbole.Keys.ToArray())
        {
            Entferne(symbol);
        }
        _entsorgt = true;
        _bus.Aufruf -= Aufruf;
        _bus.Signal -= Signal;
        _bus.Bereit -= Frage;
    }

    // ------------------------------------------------------------------

    private sealed class Eintrag
    {
        /// <summary>
        /// An entry starts at revision 1 with no image, an empty tooltip and an empty plan until
        /// the first root GetLayout.
        /// </summary>
        public Eintrag(string name)
        {
            Name = name;
            Pixel = Array.Empty<byte>();
            Tooltip = "";
            Plan = Array.Empty<Wellavik.UI.Dienste.NativerMenueeintrag>();
            Revision = 1;
        }

        /// <summary>Der eigene Bus-Name dieses Symbols.</summary>
        public string Name { get; }
        /// <summary>Das Bild, aus dem die Rohzeilen kommen.</summary>
        public BitmapSource? Bild { get; set; }
        /// <summary>Die Rohzeilen: Breite x Höhe ARGB, oben links zuerst.</summary>
        public byte[] Pixel { get; set; }
        /// <summary>Die Breite der Rohzeilen in Bildpunkten.</summary>
        public int Breite { get; set; }
        /// <summary>Die Höhe der Rohzeilen in Bildpunkten.</summary>
        public int Hoehe { get; set; }
        /// <summary>Was als Tooltip oder Titel gilt.</summary>
        public string Tooltip { get; set; }
        /// <summary>Das Kontextmenü des Symbols.</summary>
        public ContextMenu? Menu { get; set; }
        /// <summary>Der zuletzt ausgelieferte Plan des Menüs.</summary>
        public IReadOnlyList<Wellavik.UI.Dienste.NativerMenueeintrag> Plan { get; set; }
        /// <summary>Die Fassung des Menüs; sie wächst mit jeder Änderung.</summary>
        public uint Revision { get; set; }
    }
}
