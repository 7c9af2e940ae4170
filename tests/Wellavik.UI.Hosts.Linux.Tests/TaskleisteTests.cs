/*
 * Runs a tray icon as a StatusNotifierItem against a real status-notifier-watcher process on a
 * private session bus. Each test first calls Zeige, which starts a host that shows the icon and
 * then waits until the watcher lists the item's bus name. The tests then make D-Bus calls by
 * object path and method, and compare the replies as text. The icon, its menu and the two reset
 * events are built once per test instance, and their click handlers set the events. The watcher
 * process is held in a field so that one test can end it and start a new one.
 */
using System.Diagnostics;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.Portal;
using Wellavik.UI.Hosts.Linux.Taskleiste;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Das Taskleistensymbol als StatusNotifierItem am echten status-notifier-watcher, auf einem eigenen Sitzungsbus.
/// Das Symbol erscheint schon im Anwendungsstart, bevor die Verbindung angemeldet ist.
/// </summary>
public sealed class TaskleisteTests : IDisposable
{
    /// <summary>
    /// Well-known name owned by the watcher. HatBesitzer on this name tells when the watcher is up
    /// or gone.
    /// </summary>
    private const string Watcher = "org.kde.StatusNotifierWatcher";
    private readonly PortalBus _bus = new();
    /// <summary>
    /// Expected bus name of the item, built from the process id and a counter of 1. Zeige and the
    /// re-registration test search the watcher's list for this string.
    /// </summary>
    private readonly string _name = $"org.kde.StatusNotifierItem-{Environment.ProcessId}-1";
    /// <summary>
    /// _klick is set by the icon's own Click, _neu by the "Neu" menu item's Click. The tests wait
    /// on them for up to 10 seconds.
    /// </summary>
    private readonly ManualResetEventSlim _klick = new(), _neu = new();
    private readonly TrayIcon _symbol;
    /// <summary>
    /// Not readonly, because the watcher-restart test replaces the process.
    /// </summary>
    private Process _watcher;

    public TaskleisteTests()
    {
        // The watcher must own its name before any host starts, so the icon can register as soon
        // as it is shown.
        _watcher = StarteWatcher();
        var neu = new MenuItem { Header = "Neu" };
        neu.Click += (_, _) => _neu.Set();
        // The menu order fixes the dbusmenu ids the tests expect: Neu 1, separator 2, Laut 3, Mehr
        // 4, and its child Unten 5.
        _symbol = new TrayIcon
        {
            Icon = new BitmapSource(2, 1, [0xFF102030, 0x80402010]),
            ToolTipText = "Hallo",
            Menu = new ContextMenu
            {
                Items =
                {
                    neu, new Separator(), new MenuItem { Header = "Laut", IsCheckable = true },
                    new MenuItem { Header = "Mehr", Items = { new MenuItem { Header = "Unten" } } },
                },
            },
        };
        _symbol.Click += (_, _) => _klick.Set();
    }

    /// <summary>
    /// Only the bus is disposed here; each test disposes its own host through using.
    /// </summary>
    public void Dispose() => _bus.Dispose();

    [Fact]
    public void Taskleiste_SymbolImAnlauf_MeldetSichAn_EigenschaftenStimmen()
    {
        using var host = Zeige();
        Assert.False(host.Auf(() => Fensterportal.Bus!.Geschlossen));
        Assert.Equal("(<'Hallo'>,)", Eigenschaft("Title"));
        // The ToolTip value is icon name, pixmap array, title and body; only the title is filled,
        // from ToolTipText.
        Assert.Equal("(<('', @a(iiay) [], 'Hallo', '')>,)", Eigenschaft("ToolTip"));
        // Vormultipliziert 0x80402010 wird zu A 0x80, R 0x80, G 0x40, B 0x20.
        Assert.Equal("(<[(2, 1, [byte 0xff, 0x10, 0x20, 0x30, 0x80, 0x80, 0x40, 0x20])]>,)", Eigenschaft("IconPixmap"));
        // Points to the object path that the dbusmenu calls in the other tests use.
        Assert.Equal("(<objectpath '/MenuBar'>,)", Eigenschaft("Menu"));
    }

    [Fact]
    public void Taskleiste_Activate_Klickt_MenueListetUndWaehlt()
    {
        using var host = Zeige();
        // Activate takes an x and a y coordinate; passing one argument fails, as the error test
        // shows.
        Rufe("/StatusNotifierItem", "org.kde.StatusNotifierItem.Activate", "0", "0");
        Assert.True(_klick.Wait(10000));

        // Parent 0 is the root, depth -1 asks for every level, and the empty list asks for all
        // properties.
        var plan = Rufe("/MenuBar", "com.canonical.dbusmenu.GetLayout", "0", "-1", "@as []");
        Assert.Contains("(1, {'label': <'Neu'>}, @av [])", plan);
        Assert.Contains("(2, {'type': <'separator'>}, @av [])", plan);
        Assert.Contains("(3, {'label': <'Laut'>, 'toggle-type': <'checkmark'>, 'toggle-state': <0>}, @av [])", plan);
        Assert.Contains("(4, {'label': <'Mehr'>, 'children-display': <'submenu'>}, [<(5, {'label': <'Unten'>}, @av [])>])", plan);

        // Event arguments are item id, event type, a variant payload and a timestamp; id 1 is
        // "Neu".
        Rufe("/MenuBar", "com.canonical.dbusmenu.Event", "1", "clicked", "<0>", "@u 0");
        Assert.True(_neu.Wait(10000));
        Rufe("/MenuBar", "com.canonical.dbusmenu.Event", "3", "clicked", "<0>", "@u 0");
        // Id 3 is the checkable "Laut". The new check state is polled until the layout shows
        // toggle-state 1.
        PortalHost.Warte(() => Rufe("/MenuBar", "com.canonical.dbusmenu.GetLayout", "0", "-1", "@as []").Contains("'toggle-state': <1>"), "das Häkchen");
    }

    [Fact]
    public void Taskleiste_Aenderungen_SendenSignale_VerbergenGibtDenNamenFrei()
    {
        using var host = Zeige();
        var monitor = _bus.Starte("dbus-monitor", ["--address", _bus.Adresse, "type='signal',path='/StatusNotifierItem'", "type='signal',path='/MenuBar'"]);
        // The monitor's own NameLost shows it is active, so the signals caused below cannot slip
        // past it.
        PortalHost.Warte(() => _bus.Ausgabe(monitor).Contains("NameLost"), "den Monitor");
        host.Auf(() =>
        {
            _symbol.Icon = new BitmapSource(1, 1, [0xFF000000]);
            _symbol.ToolTipText = "Anders";
            _symbol.Menu = new ContextMenu();
            return 0;
        });
        // Each change must produce its own signal: new icon gives NewIcon, new tooltip gives
        // NewToolTip, and a replaced menu gives LayoutUpdated.
        foreach (var signal in new[] { "member=NewIcon", "member=NewToolTip", "member=LayoutUpdated" })
        {
            PortalHost.Warte(() => _bus.Ausgabe(monitor).Contains(signal), signal);
        }

        Assert.Equal("(<'Anders'>,)", Eigenschaft("Title"));
        host.Auf(() => _symbol.IsVisible = false);
        PortalHost.Warte(() => !_bus.HatBesitzer(_name), "das Freigeben des Namens");
    }

    [Fact]
    public void Taskleiste_WatcherNeu_SymbolMeldetSichWieder()
    {
        using var host = Zeige();
        // With the watcher gone and started again, the icon has to register anew without being
        // shown again.
        PortalBus.Beende(_watcher);
        PortalHost.Warte(() => !_bus.HatBesitzer(Watcher), "das Ende des Watchers");
        _watcher = StarteWatcher();
        PortalHost.Warte(() => Eingetragen().Contains(_name), "die neue Anmeldung");
    }

    [Fact]
    public void Taskleiste_FalscheAufrufe_BekommenFehler()
    {
        using var host = Zeige();
        Assert.Contains("Error.UnknownMethod", Rufe("/StatusNotifierItem", "org.kde.StatusNotifierItem.Gibtsnicht"));
        // Activate with only one coordinate is rejected as invalid arguments; id 99 below names no
        // menu item.
        Assert.Contains("Error.InvalidArgs", Rufe("/StatusNotifierItem", "org.kde.StatusNotifierItem.Activate", "0"));
        Assert.Contains("Error.UnknownObject", Rufe("/Anderswo", "org.freedesktop.DBus.Properties.Get", Element, "Title"));
        Assert.Contains("Error.UnknownProperty", Rufe("/StatusNotifierItem", "org.freedesktop.DBus.Properties.Get", Element, "Nix"));
        Assert.Contains("Error.InvalidArgs", Rufe("/MenuBar", "com.canonical.dbusmenu.GetLayout", "99", "-1", "@as []"));
        // Der Aufruf davor hat nichts verdorben: das Symbol antwortet weiter.
        Assert.Equal("(<'Hallo'>,)", Eigenschaft("Title"));
    }

    /// <summary>
    /// Rows traced: 512×256 halves to 256×128; 1×1000 scales to height 256 and keeps width 1; 3×2
    /// is small enough to stay as it is. Each pixel takes 4 bytes.
    /// </summary>
    [Theory]
    [InlineData(512, 256, 256, 128)]
    [InlineData(1, 1000, 1, 256)]
    [InlineData(3, 2, 3, 2)]
    public void Taskleiste_Pixmap_HoechstensMaxBild(int breite, int hoehe, int b, int h)
    {
        var (pixel, neuB, neuH) = SniTaskleiste.Pixmap(new BitmapSource(breite, hoehe, new uint[breite * hoehe]));
        Assert.Equal((b, h, b * h * 4), (neuB, neuH, pixel.Length));
    }

    private const string Element = "org.kde.StatusNotifierItem";

    private Process StarteWatcher()
    {
        var p = _bus.Starte("status-notifier-watcher", []);
        // Waits until the watcher owns its well-known name, so callers can rely on it being
        // reachable.
        PortalHost.Warte(() => _bus.HatBesitzer(Watcher), "den Watcher");
        return p;
    }

    /// <summary>Startet den Host; das Symbol wird im Anwendungsstart gezeigt und muss beim Watcher ankommen.</summary>
    private PortalHost Zeige()
    {
        var host = new PortalHost(_bus.Adresse, () => _symbol.IsVisible = true);
        PortalHost.Warte(() => Eingetragen().Contains(_name), "die Anmeldung beim Watcher");
        return host;
    }

    /// <summary>
    /// Reads the watcher's RegisteredStatusNotifierItems property and returns the reply text.
    /// </summary>
    private string Eingetragen()
        => _bus.Rufe("-d", Watcher, "-o", "/StatusNotifierWatcher", "-m", "org.freedesktop.DBus.Properties.Get", Watcher, "RegisteredStatusNotifierItems");

    private string Eigenschaft(string name) => Rufe("/StatusNotifierItem", "org.freedesktop.DBus.Properties.Get", Element, name).Trim();

    /// <summary>
    /// The "--" ends option parsing, so arguments such as "-1" reach the method instead of being
    /// read as options.
    /// </summary>
    private string Rufe(string pfad, string methode, params string[] argumente) => _bus.Rufe(["-d", _name, "-o", pfad, "-m", methode, "--", .. argumente]);
}
