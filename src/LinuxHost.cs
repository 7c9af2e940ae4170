using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using Wellavik.UI.Controls;
using Wellavik.UI.Hosts.Linux.Barriere;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Hosts.Linux.Taskleiste;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Threading;
using Dispatcher = Wellavik.UI.Threading.Dispatcher;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Der Linux-Host: wählt zwischen Wayland und X11, erzeugt die Fenster, liest die Systemdarstellung und
/// betreibt die geteilte Nachrichtenschleife samt Barrierefreiheits-, Portal- und Taskleistendienst.
/// Das Ereignis <see cref="SystemDarstellungGeaendert"/> meldet Änderungen der Darstellung.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxHost : IWellavikHost, IFensterHost, IDisposable
{
    private WaylandVerbindung? _wayland;
    private X11Verbindung? _x11;
    private DarstellungsAbo? _abo;
    private ThreadWaechter? _waechter;
    private Dispatcher? _dispatcher;
    private bool _verbunden;

    /// <inheritdoc/>
    public event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    /// <summary>Der genutzte Weg — nach der Wahl und dem Verbinden.</summary>
    public LinuxWeg Weg { get; private set; }

    private void Verbinde()
    {
        if (_verbunden) return;
        // WELLAVIK_UI_BACKEND holds the override, "x11" or "wayland", compared case-insensitively.
        var backend = Environment.GetEnvironmentVariable("WELLAVIK_UI_BACKEND");
        // Only whether the variables are set matters here; an empty value still counts as
        // available.
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") != null;
        var x11 = Environment.GetEnvironmentVariable("DISPLAY") != null;
        (_wayland, _x11, Weg) = LinuxWahl.Verbinde(backend, wayland, x11,
            WaylandVerbindung.Verbinde, X11Verbindung.Verbinde, w => w.HatRahmen);
        _verbunden = true;
    }

    /// <inheritdoc/>
    public IHostWindow ErzeugeFenster(FensterOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        (_waechter ??= new ThreadWaechter()).Pruefe();
        _dispatcher ??= Dispatcher.Aktuell;
        Verbinde();
        // Ändert sich die Größe eines Fensters, prüft das Abo die Darstellung erneut.
        IHostWindow fenster = _wayland != null ? _wayland.ErzeugeFenster(optionen) : _x11!.ErzeugeFenster(optionen);
        // Resizing can coincide with scale or monitor changes, so a resize triggers a fresh
        // appearance check.
        fenster.Geaendert += a => { if (a.Art == FensterAenderungsArt.Groesse) Abo.Pruefe(); };
        return fenster;
    }

    /// <summary>
    /// Das Abo der Systemdarstellung — eines für den Host: gelesen wird im Thread-Pool, gemeldet über
    /// den Dispatcher.
    /// </summary>
    private DarstellungsAbo Abo => _abo ??= new DarstellungsAbo(
        () => LinuxWahl.LeseDarstellung(Environment.GetEnvironmentVariable, LeseDatei, Gsettings),
        arbeit => ThreadPool.UnsafeQueueUserWorkItem(a => a(), arbeit, false),
        arbeit => _dispatcher?.Post(DispatcherPrioritaet.Level1, arbeit),
        neu => Ausnahmefalle.Rufe(SystemDarstellungGeaendert, neu));

    /// <inheritdoc/>
    public SystemDarstellung LeseSystemDarstellung() => Abo.Aktuell ?? Abo.Setze(
        LinuxWahl.LeseDarstellung(Environment.GetEnvironmentVariable, LeseDatei, Gsettings));

    /// <summary>
    /// Eine Einstellungsdatei lesen: fehlt sie, ist sie größer als 1 MiB oder nicht lesbar, ist das <c>null</c>.
    /// </summary>
    private static string? LeseDatei(string pfad)
    {
        try
        {
            var info = new FileInfo(pfad);
            // Files over 1 MiB are ignored so an oversized config cannot stall reading.
            return info.Exists && info.Length <= 1024 * 1024 ? File.ReadAllText(pfad) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? Gsettings(string schemaUndSchluessel)
    {
        try
        {
            // The argument must hold schema and key separated by one space; without a space the
            // second index throws.
            var teile = schemaUndSchluessel.Split(' ', 2);
            using var prozess = Process.Start(new ProcessStartInfo("gsettings")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                ArgumentList = { "get", teile[0], teile[1] },
            });
            if (prozess == null) return null;
            // Output is read asynchronously before waiting so a full pipe cannot block the child
            // and the wait.
            var gelesen = prozess.StandardOutput.ReadToEndAsync();
            // gsettings gets 2 seconds; a hung process is killed and treated as missing.
            if (!prozess.WaitForExit(2000)) { prozess.Kill(); return null; }
            var wert = gelesen.GetAwaiter().GetResult();
            // Output over 4096 characters or a non-zero exit code counts as no value.
            return prozess.ExitCode == 0 && wert.Length <= 4096 ? wert : null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException) { return null; }
    }

    /// <inheritdoc/>
    public void Starte(Action anwendungsStart)
    {
        ArgumentNullException.ThrowIfNull(anwendungsStart);
        (_waechter ??= new ThreadWaechter()).Pruefe();
        // The resolver must be in place before the first PInvoke, which Verbinde triggers.
        Bibliotheken.Richte(); // die Bibliotheksnamen der PInvokes auf vorhandene Dateien abbilden
        // A dispatcher is created only when the thread has none, and only that one is disposed in
        // finally.
        Dispatcher? besitzter = Dispatcher.Aktuell == null ? Dispatcher.Erzeuge() : null;
        var dispatcher = Dispatcher.Aktuell!;
        using var warten = new LinuxWarten();
        using var schleife = new LinuxSchleife(warten);
        AtspiDienst? a11y = null;
        DBusVerbindung? portal = null;
        SniTaskleiste? trayDienst = null;
        try
        {
            Verbinde();
            if (_wayland != null) schleife.Melde(_wayland);
            if (_x11 != null) schleife.Melde(_x11);
            a11y = StarteAtspi(schleife);
            portal = StartePortal(schleife);
            if (portal != null)
            {
                // The tray service shares the portal connection, so it exists only when a session
                // bus is present.
                trayDienst = new Taskleiste.SniTaskleiste(portal, Environment.ProcessId);
                Dienste.TrayIcon.Dienst = trayDienst;
            }
            _dispatcher = dispatcher;
            LeseSystemDarstellung(); // der Anfangszustand
            anwendungsStart();
            // An exception stored during application start is thrown here instead of entering the
            // loop.
            Ausnahmefalle.WirfAusstehende(); // ein Wurf im Anlauf kommt vor der Schleife
            // The loop ends once no window remains open on either connection.
            schleife.Laufe(dispatcher, () => (_wayland?.AnzahlFenster ?? 0) + (_x11?.AnzahlFenster ?? 0) > 0);
        }
        finally
        {
            // The global tray and portal slots are cleared only if they still hold this run's
            // objects.
            if (Dienste.TrayIcon.Dienst == trayDienst) Dienste.TrayIcon.Dienst = null;
            trayDienst?.Dispose();
            a11y?.Dispose();
            if (ReferenceEquals(Portal.Fensterportal.Bus, portal)) Portal.Fensterportal.Bus = null;
            portal?.Dispose();
            besitzter?.Dispose();
        }
    }

    /// <summary>
    /// Das Fensterportal auf den Sitzungsbus heben: eine eigene Verbindung, an der Schleife gemeldet und
    /// dem Portal übergeben. Ohne Sitzungsbus bleibt das Portal frei.
    /// </summary>
    /// <param name="umgebung">Die Quelle der Umgebungsvariablen; <c>null</c> = die des Prozesses.</param>
    internal static DBusVerbindung? StartePortal(LinuxSchleife schleife, Func<string, string?>? umgebung = null)
    {
        umgebung ??= Environment.GetEnvironmentVariable;
        var socket = DBusSocket.Verbinde(umgebung("DBUS_SESSION_BUS_ADDRESS"));
        if (socket == null) return null;
        var verbindung = new DBusVerbindung(socket, Libc.Getuid(), null);
        schleife.Melde(verbindung);
        Portal.Fensterportal.Bus = verbindung;
        return verbindung;
    }

    /// <summary>
    /// Den Barrierefreiheitsdienst (AT-SPI) auf den Sitzungsbus heben: eine eigene Verbindung, an der
    /// Schleife gemeldet; weitere Verbindungen öffnet der Dienst über die übergebene Fabrik. Mit
    /// <c>NO_AT_BRIDGE=1</c> oder ohne Sitzungsbus entfällt er.
    /// </summary>
    /// <param name="umgebung">Die Quelle der Umgebungsvariablen; <c>null</c> = die des Prozesses.</param>
    internal static AtspiDienst? StarteAtspi(LinuxSchleife schleife, Func<string, string?>? umgebung = null)
    {
        umgebung ??= Environment.GetEnvironmentVariable;
        // NO_AT_BRIDGE=1 turns accessibility off completely.
        if (umgebung("NO_AT_BRIDGE") == "1") return null;
        var socket = DBusSocket.Verbinde(umgebung("DBUS_SESSION_BUS_ADDRESS"));
        if (socket == null) return null; // ohne Sitzungsbus: kein Dienst
        var benutzer = Libc.Getuid();
        var sitzung = new DBusVerbindung(socket, benutzer, null);
        schleife.Melde(sitzung);
        var dienst = new AtspiDienst(sitzung,
            adresse =>
            {
                var zweiter = DBusSocket.Verbinde(adresse);
                if (zweiter == null) return null;
                var verbindung = new DBusVerbindung(zweiter, benutzer, null);
                schleife.Melde(verbindung);
                return verbindung;
            },
            schleife.Entferne);
        Barriere.AtspiDienst.Aktuell = dienst;
        return dienst;
    }

    /// <summary>Gibt die Verbindungen zu Wayland und X11 frei.</summary>
    public void Dispose()
    {
        _wayland?.Dispose();
        _x11?.Dispose();
        _wayland = null;
        _x11 = null;
    }
}
