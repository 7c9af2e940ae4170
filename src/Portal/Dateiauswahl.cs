/*
 * Shows the desktop's file dialogs through the xdg-desktop-portal FileChooser interface on the
 * D-Bus session bus. Fensterportal builds a PortalDateiauswahl on demand from the static Bus and
 * builds a new one once the cached instance reports itself disconnected. The opening, saving and
 * folder calls all go through Frage. Frage predicts the portal's request path, stores a pending
 * entry under it, subscribes to that path's Response signal and only then calls the portal. The
 * Signal handler completes the entry, and the returned paths are wrapped as Linuxdatei or
 * Linuxordner.
 */
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.DBus;

namespace Wellavik.UI.Hosts.Linux.Portal;

/// <summary>Eine im Dateisystem bestehende Datei (Hosts, S.4 / Schritt 4.1).</summary>
internal sealed class Linuxdatei : Datei
{
    private readonly string _pfad;

    public Linuxdatei(string pfad) => _pfad = pfad;
    /// <summary>
    /// The name is the text after the last '/', so "/home/a/b.txt" gives "b.txt". A path without a
    /// slash gives -1 + 1 = 0 and stays whole.
    /// </summary>
    public override string Name => _pfad[(_pfad.LastIndexOf('/') + 1)..];
    public override string Pfad => _pfad;

    /// <summary>
    /// A path that does not exist yet, such as a new save target, gives null instead of throwing.
    /// </summary>
    public override long? Groesse => File.Exists(_pfad) ? new FileInfo(_pfad).Length : null;

    /// <summary>
    /// Cancellation is checked only before the stream is opened, and the opening itself runs
    /// synchronously. Other readers may share the file, and the buffer is 80 KiB.
    /// </summary>
    public override Task<Stream> OeffneLesenAsync(CancellationToken abbruch = default)
        => abbruch.IsCancellationRequested
            ? Task.FromCanceled<Stream>(abbruch)
            : Task.FromResult<Stream>(new FileStream(
                _pfad, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024,
                FileOptions.Asynchronous));

    /// <summary>
    /// FileMode.Create empties an existing file. FileShare.None blocks every other open while the
    /// stream lives.
    /// </summary>
    public override Task<Stream> OeffneSchreibenAsync(CancellationToken abbruch = default)
        => abbruch.IsCancellationRequested
            ? Task.FromCanceled<Stream>(abbruch)
            : Task.FromResult<Stream>(new FileStream(
                _pfad, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024,
                FileOptions.Asynchronous));
}

/// <summary>Ein durchs Portal gewählter Ordner (Hosts, S.4 / Schritt 4.1).</summary>
internal sealed class Linuxordner : Dienste.Ordner
{
    private readonly string _pfad;

    public Linuxordner(string pfad) => _pfad = pfad;
    /// <summary>
    /// Trailing slashes are trimmed first, so "/home/a/" gives "a". For "/" the trimmed text is
    /// empty and the name falls back to "/".
    /// </summary>
    public override string Name => _pfad.TrimEnd('/') is { Length: > 0 } t ? t[(t.LastIndexOf('/') + 1)..] : "/";
    public override string Pfad => _pfad;
}

/// <summary>
/// Die Dateiauswahl durchs Portal (Hosts, S.4 / Schritt 3.1).
/// </summary>
internal sealed class PortalDateiauswahl : Dienste.IDateiauswahl, IDisposable
{
    /// <summary>
    /// Frage faults every request beyond this many unanswered ones until one of them finishes.
    /// </summary>
    public const int MaxOffen = 16;

    private readonly DBusVerbindung _bus;
    private readonly Func<string> _eltern;
    /// <summary>
    /// Pending requests keyed by request object path. An entry leaves on its Response signal, an
    /// error reply, cancellation or Dispose.
    /// </summary>
    private readonly Dictionary<string, Offen> _offen = new(StringComparer.Ordinal);
    /// <summary>
    /// Only ever incremented, so each token of this instance is new.
    /// </summary>
    private int _zaehler;
    private bool _getrennt;

    public PortalDateiauswahl(DBusVerbindung bus, Func<string> elternfenster)
    {
        _bus = bus;
        _eltern = elternfenster;
        // The handler sees every signal on the bus and filters in Signal. Dispose unsubscribes it.
        bus.Signal += Signal;
    }

    /// <summary>
    /// Fensterportal checks this to decide whether to replace the instance.
    /// </summary>
    public bool Getrennt => _getrennt || _bus.Geschlossen;

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_getrennt)
        {
            return;
        }

        _getrennt = true;
        _bus.Signal -= Signal;
        foreach (var anfrage in _offen.Values)
        {
            // Callers still waiting get a cancelled task rather than one that never completes.
            anfrage.Ergebnis.TrySetCanceled();
        }

        _offen.Clear();
    }

    public bool KannOeffnen => !_bus.Geschlossen;
    public bool KannSpeichern => !_bus.Geschlossen;
    public bool KannOrdnerWaehlen => !_bus.Geschlossen;

    /// <inheritdoc />
    public async Task<IReadOnlyList<Datei>> OeffneAsync(
        DateiOeffnenOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        var pfade = await Frage("OpenFile", o.Titel,
            (w, titel) => Portalplan.OptionenOeffnen(w, titel, o, false), abbruch).ConfigureAwait(true);
        var ergebnis = new List<Datei>();
        // The portal may return several paths, so Take(1) enforces a single choice when Mehrfach
        // is off.
        ergebnis.AddRange((o.Mehrfach ? pfade : pfade.Take(1)).Select(p => (Datei)new Linuxdatei(p)));
        return ergebnis.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<Datei?> SpeichereAsync(
        DateiSpeichernOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        var pfade = await Frage("SaveFile", o.Titel,
            (w, titel) => Portalplan.OptionenSpeichern(w, titel, o), abbruch).ConfigureAwait(true);
        // An empty list, from a dismissed dialog or a non-zero response code, gives null.
        return pfade.Count > 0 ? new Linuxdatei(pfad: pfade[0]) : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(
        OrdnerOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        // Choosing folders reuses the OpenFile options and differs from opening files only by the
        // final argument passed to Portalplan.OptionenOeffnen.
        var als = new DateiOeffnenOptionen
        {
            Titel = o.Titel, Mehrfach = o.Mehrfach, Startpfad = o.Startpfad,
        };
        var pfade = await Frage("OpenFile", o.Titel,
            (w, titel) => Portalplan.OptionenOeffnen(w, titel, als, true), abbruch).ConfigureAwait(true);
        var ergebnis = new List<Ordner>();
        ergebnis.AddRange((o.Mehrfach ? pfade : pfade.Take(1)).Select(p => (Ordner)new Linuxordner(p)));
        return ergebnis.AsReadOnly();
    }

    /// <summary>Stellt die Frage und wartet auf ihre Antwort.</summary>
    private Task<List<string>> Frage(string methode, string titel,
        Action<DBusSchreiber, string> optionen, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
        {
            return Task.FromCanceled<List<string>>(abbruch);
        }

        // The unique bus name is needed to predict the request path.
        if (_bus.Geschlossen || _bus.Name is not { } name)
        {
            return Task.FromException<List<string>>(new InvalidOperationException(
                "Ohne Sitzungsbus gibt es kein xdg-desktop-portal."));
        }

        if (_offen.Count >= MaxOffen)
        {
            return Task.FromException<List<string>>(new InvalidOperationException(
                "Zu viele offene Dateidialoge."));
        }

        // Each token is unique for this instance, so the request paths never collide. The first
        // request is "wellavik1", the second "wellavik2".
        var token = "wellavik" + (++_zaehler).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var pfad = Portalplan.Anfragepfad(name, token);
        // Continuations run asynchronously, so awaiting callers do not resume inside the signal
        // handler or the cancellation callback.
        var offen = new Offen(new TaskCompletionSource<List<string>>(
            TaskCreationOptions.RunContinuationsAsynchronously));
        _offen[pfad] = offen;
        // The match is added before the call, so a Response that arrives quickly is still
        // delivered.
        HoereAuf(pfad);

        var w = new DBusSchreiber();
        // Writes the body for "ssa{sv}": parent window, title, then the options dictionary. The
        // options callback receives the token as its second argument.
        w.String(_eltern());
        w.String(titel);
        optionen(w, token);

        // Zuerst die Anmeldung, danach der Aufruf: sonst geht die Antwort verloren.
        _bus.Rufe(
            "org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop",
            "org.freedesktop.portal.FileChooser", methode, "ssa{sv}", w,
            antwort =>
            {
                // An error reply removes the entry and faults the task.
                if (antwort.Art == DBusArt.Fehler)
                {
                    _offen.Remove(pfad);
                    offen.Ergebnis.TrySetException(new InvalidOperationException(
                        "xdg-desktop-portal ist nicht erreichbar (" + antwort.Fehlername + ")."));
                    return;
                }

                // Replies of any other signature are ignored, and the task waits for the signal.
                if (antwort.Signatur != "o")
                {
                    return;
                }

                var angenommen = antwort.Leser().String();
                // Nothing moves when the portal used the predicted path, or when the task already
                // finished through an early Response or cancellation.
                if (angenommen == pfad || offen.Ergebnis.Task.IsCompleted)
                {
                    return;
                }

                // Der Objektpfad kann amtlich abweichen: an ihm hängen, nicht am geratenen.
                _offen.Remove(pfad);
                // The captured variable is reassigned, so a later cancellation closes the path the
                // portal really uses.
                pfad = angenommen;
                _offen[pfad] = offen;
                HoereAuf(pfad);
            });

        // A token that can never be cancelled needs no registration.
        if (abbruch.CanBeCanceled)
        {
            var anmeldung = abbruch.Register(() =>
            {
                // A false result means the task already finished, so no Close is sent.
                if (!offen.Ergebnis.TrySetCanceled(abbruch))
                {
                    return;
                }

                _offen.Remove(pfad);
                // Asks the portal to dismiss the still open dialog.
                _ = _bus.Rufe(
                    "org.freedesktop.portal.Desktop", pfad, "org.freedesktop.portal.Request", "Close", "");
            });
            // Räumt auch bei einer Antwort auf; der Registrieraufruf liefe sonst hinten ins Leere.
            offen.Ergebnis.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }

        return offen.Ergebnis.Task;
    }

    /// <summary>Meldet sich bei der Antwort auf den erwarteten Anfragepfad an.</summary>
    private void HoereAuf(string pfad)
    {
        var w = new DBusSchreiber();
        w.String("type='signal'," +
                 $"interface='org.freedesktop.portal.Request',member='Response',path='{pfad}'");
        _ = _bus.Rufe("org.freedesktop.DBus", "/org/freedesktop/DBus",
                     "org.freedesktop.DBus", "AddMatch", "s", w);
    }

    private void Signal(DBusNachricht signal)
    {
        // Only Response signals for a pending path count. Remove makes sure each request is
        // completed once.
        if (signal.Schnittstelle != "org.freedesktop.portal.Request" || signal.Methode != "Response" ||
            signal.Pfad is not { } p || !_offen.Remove(p, out var offen))
        {
            return;
        }

        var (code, pfade) = Portalplan.Antwort(signal);
        // Code 0 yields the paths. Any other code yields an empty list, which the public methods
        // turn into an empty result or null.
        offen.Ergebnis.TrySetResult(code == 0 ? Portalplan.Pfade(pfade) : []);
    }

    private sealed class Offen
    {
        public Offen(TaskCompletionSource<List<string>> ergebnis) => Ergebnis = ergebnis;
        public TaskCompletionSource<List<string>> Ergebnis { get; }
    }
}

/// <summary>
/// Die ankommende Dateiauswahl der App (Genesis, S.12), verdrahtet an den Sitzungsbus.
/// </summary>
internal sealed class Fensterportal : Dienste.IDateiauswahl, IDisposable
{
    private readonly Func<string> _eltern;
    /// <summary>
    /// Cached portal instance, or null before first use and after Dispose.
    /// </summary>
    private PortalDateiauswahl? _auswahl;

    public Fensterportal(Func<string> elternfenster) => _eltern = elternfenster;

    /// <summary>Der Sitzungsbus. Unter X11 ist er nicht vorhanden.</summary>
    public static DBusVerbindung? Bus { get; set; }

    /// <summary>
    /// Returns the cached instance while it is connected. Otherwise it builds a new one if Bus is
    /// open, or returns null.
    /// </summary>
    private PortalDateiauswahl? Auswahl =>
        _auswahl is { Getrennt: false } a ? a
        : Bus is { Geschlossen: false } b ? _auswahl = new PortalDateiauswahl(b, _eltern)
        : null;

    /// <summary>
    /// Reading these properties may create the portal instance.
    /// </summary>
    public bool KannOeffnen => Auswahl is not null;
    public bool KannSpeichern => Auswahl is not null;
    public bool KannOrdnerWaehlen => Auswahl is not null;

    /// <summary>
    /// Reports a missing bus as a faulted task, not a thrown exception.
    /// </summary>
    private static Task<T> Ohne<T>() => Task.FromException<T>(new InvalidOperationException(
        "Ohne Sitzungsbus gibt es kein xdg-desktop-portal."));

    public Task<IReadOnlyList<Datei>> OeffneAsync(
        DateiOeffnenOptionen optionen, CancellationToken abbruch = default)
        => Auswahl?.OeffneAsync(optionen, abbruch) ?? Ohne<IReadOnlyList<Datei>>();

    public Task<Datei?> SpeichereAsync(
        DateiSpeichernOptionen optionen, CancellationToken abbruch = default)
        => Auswahl?.SpeichereAsync(optionen, abbruch) ?? Ohne<Datei?>();

    public Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(
        OrdnerOptionen optionen, CancellationToken abbruch = default)
        => Auswahl?.WaehleOrdnerAsync(optionen, abbruch) ?? Ohne<IReadOnlyList<Ordner>>();

    /// <summary>
    /// After Dispose, the next access to Auswahl can build a fresh instance if Bus is open.
    /// </summary>
    public void Dispose()
    {
        _auswahl?.Dispose();
        _auswahl = null;
    }
}
