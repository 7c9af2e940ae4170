using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Linux.DBus;

namespace Wellavik.UI.Hosts.Linux.Portal;

/// <summary>
/// Der Druck durchs <c>org.freedesktop.portal.Print</c> (Hosts, S.4 / Schritt 4.2).
/// </summary>
/// <remarks>
/// Die PDF liegt in einem <c>memfd</c>, den der Portal entgegennimmt.
/// <c>PreparePrint</c> stellt den Dialog und die Seiteneinrichtung, <c>Print</c>
/// schickt den Auftrag.
/// </remarks>
internal sealed class PortalDruck : Dienste.IDruckdienst, IDisposable
{
    public const int MaxOffen = 16;

    private readonly DBusVerbindung _bus;
    private readonly Func<string> _eltern;
    private readonly Func<byte[], int> _ablage;
    private readonly Dictionary<string, TaskCompletionSource<DBusNachricht>> _offen = new(StringComparer.Ordinal);
    private int _zaehler;
    private bool _getrennt;

    /// <param name="ablage">Legt die PDF einem Deskriptor zu; ohne fest der <c>memfd</c>.</param>
    public PortalDruck(DBusVerbindung bus, Func<string> elternfenster,
        Func<byte[], int>? ablage = null)
    {
        _bus = bus;
        _eltern = elternfenster;
        _ablage = ablage ?? Speicherdatei;
        bus.Signal += Signal;
    }

    // Eine Seite des Portals ohne Deskriptoren ist kein Druckdienst (G6-43).
    public bool KannDrucken => !_getrennt && _bus.Deskriptoren && _bus.Name is not null;
    public bool Getrennt => _getrennt || _bus.Geschlossen;

    /// <inheritdoc />
    public Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        if (abbruch.IsCancellationRequested)
        {
            return Task.FromCanceled<bool>(abbruch);
        }

        return KannDrucken
            ? Drucke(auftrag, abbruch)
            : Task.FromException<bool>(new InvalidOperationException(
                "Das Druckportal braucht einen Sitzungsbus mit Deskriptoren."));
    }

    private async Task<bool> Drucke(Druckauftrag auftrag, CancellationToken abbruch)
    {
        var e = auftrag.Einrichtung;

        // Der Dialog samt Seiteneinrichtung; ohne ihn gibt es keinen token (s. G7-3).
        var antwort = await Frage("PreparePrint", "ssa{sv}a{sv}a{sv}", (w, token) =>
        {
            w.String(_eltern());
            w.String(auftrag.Titel);
            w.BeendeFeld(w.BeginneFeld(8));
            // The page setup goes in as the second dictionary, after the empty settings dictionary
            // written above.
            Portalplan.Papier(w, e);
            Portalplan.DruckOptionen(w, token, null);
        }, null, abbruch).ConfigureAwait(true);
        // PreparePrint's token is needed by Print. A non-zero code means the dialog was cancelled,
        // and false is returned before any PDF is produced.
        var (code, druckToken) = Portalplan.DruckAntwort(antwort);
        if (code != 0)
        {
            return false;
        }

        byte[] pdf;
        using (var puffer = new MemoryStream())
        {
            PdfDruck.Schreibe(auftrag, puffer, abbruch);
            pdf = puffer.ToArray();
        }

        // From here on the descriptor belongs to Frage. It closes it when the call is not sent
        // (early cancellation, unreachable portal) or hands it to the bus together with the call.
        var fd = _ablage(pdf);

        var druck = await Frage("Print", "ssha{sv}", (w, token) =>
        {
            w.String(_eltern());
            w.String(auftrag.Titel);
            // This is an index into the descriptors sent along with the message, not the fd number
            // itself. Only one is sent, so the index is 0.
            w.UInt32(0); // Index des ersten mitgeschickten Deskriptors
            Portalplan.DruckOptionen(w, token, druckToken);
        }, fd, abbruch).ConfigureAwait(true);
        return Portalplan.DruckAntwort(druck).Item1 == 0;
    }

    /// <summary>
    /// Stellt die Frage, hängt sich an die Antwort und übernimmt den Deskriptor.
    /// </summary>
    private Task<DBusNachricht> Frage(string methode, string signatur, Action<DBusSchreiber, string> rumpf,
        int? fd, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
        {
            // When the call is never sent, the descriptor would otherwise stay open.
            if (fd is { } offenerFd)
            {
                _bus.SchliesseDeskriptor(offenerFd);
            }

            return Task.FromCanceled<DBusNachricht>(abbruch);
        }

        // The MaxOffen limit and a missing bus name are both reported as an unreachable portal;
        // the descriptor that is not sent is closed here as well.
        if (_bus.Geschlossen || _bus.Name is not { } name || _offen.Count >= MaxOffen)
        {
            if (fd is { } ungesandt)
            {
                _bus.SchliesseDeskriptor(ungesandt);
            }

            return Task.FromException<DBusNachricht>(
                new InvalidOperationException("Das Druckportal ist nicht erreichbar."));
        }

        var token = "wellavik" + (++_zaehler).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var pfad = Portalplan.Anfragepfad(name, token);
        // Unlike the file chooser, continuations here may run inline on whichever thread completes
        // the request.
        var offen = new TaskCompletionSource<DBusNachricht>();
        _offen[pfad] = offen;
        HoereAuf(pfad);

        var w = new DBusSchreiber();
        rumpf(w, token);

        // Erst die Anmeldung, dann der Aufruf; im Rumpf wartet der fd als drittes Geschwister.
        if (_bus.Rufe("org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop",
            "org.freedesktop.portal.Print", methode, signatur, w, antwort =>
        {
            if (antwort.Art == DBusArt.Fehler)
            {
                _offen.Remove(pfad);
                offen.TrySetException(new InvalidOperationException(
                    "xdg-desktop-portal kann nicht drucken (" + antwort.Fehlername + ")."));
                return;
            }

            if (antwort.Signatur != "o")
            {
                return;
            }

            var angenommen = antwort.Leser().String();
            if (angenommen == pfad || offen.Task.IsCompleted)
            {
                return;
            }

            _offen.Remove(pfad);
            pfad = angenommen;
            _offen[pfad] = offen;
            HoereAuf(pfad);
        }, fd is { } fertig ? new[] { fertig } : Array.Empty<int>()) == 0)
        {
            _offen.Remove(pfad);
            offen.TrySetException(new InvalidOperationException(
                "Der Druckauftrag liess sich nicht an das Portal senden."));
            return offen.Task;
        }

        if (abbruch.CanBeCanceled)
        {
            var anmeldung = abbruch.Register(() =>
            {
                if (!offen.TrySetCanceled(abbruch))
                {
                    return;
                }

                _offen.Remove(pfad);
                _bus.Rufe("org.freedesktop.portal.Desktop", pfad, "org.freedesktop.portal.Request", "Close", "");
            });
            offen.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }

        return offen.Task;
    }

    private void HoereAuf(string pfad)
    {
        var w = new DBusSchreiber();
        w.String("type='signal'," +
                 $"interface='org.freedesktop.portal.Request',member='Response',path='{pfad}'");
        _bus.Rufe("org.freedesktop.DBus", "/org/freedesktop/DBus",
            "org.freedesktop.DBus", "AddMatch", "s", w);
    }

    private void Signal(DBusNachricht signal)
    {
        if (signal.Schnittstelle != "org.freedesktop.portal.Request" || signal.Methode != "Response" ||
            signal.Pfad is not { } p || !_offen.Remove(p, out var offen))
        {
            return;
        }

        // Den ergebnis-Leser samt Spannen aufheben: sonst deuten sie später in den Nachbarn.
        offen.TrySetResult(signal.Behalte());
    }

    public void Dispose()
    {
        if (_getrennt)
        {
            return;
        }

        _getrennt = true;
        _bus.Signal -= Signal;
        foreach (var anfrage in _offen.Values)
        {
            anfrage.TrySetCanceled();
        }

        _offen.Clear();
    }

    /// <summary>Legt die PDF in einen <c>memfd</c> und spult ihn an den Anfang zurück.</summary>
    private static int Speicherdatei(byte[] pdf)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Das Druckportal gibt es nur unter Linux.");
        }

        // With MFD_CLOEXEC the descriptor does not leak into child processes started by exec.
        var fd = Libc.MemfdCreate("wellavik-druck", Libc.MFD_CLOEXEC);
        if (fd < 0)
        {
            throw new IOException("memfd_create ist gescheitert.");
        }

        // Rewinding to offset 0 lets the receiver read the PDF from the start. On failure the fd
        // is closed here because nobody else owns it yet.
        if (!Libc.SchreibeAlles(fd, pdf) || Libc.Lseek(fd, 0, 0) != 0)
        {
            Libc.Close(fd);
            throw new IOException("Die PDF liess sich nicht für das Druckportal ablegen.");
        }

        return fd;
    }
}

/// <summary>
/// Der ankommende Druckdienst (Genesis, S.12). Ohne Sitzungsbus gibt es keinen.
/// </summary>
internal sealed class Fensterdruck : Dienste.IDruckdienst, IDisposable
{
    private readonly Func<string> _eltern;
    private PortalDruck? _druck;

    public Fensterdruck(Func<string> elternfenster) => _eltern = elternfenster;

    private PortalDruck? Druck =>
        _druck is { Getrennt: false } d ? d
        : Fensterportal.Bus is { Geschlossen: false } b ? _druck = new PortalDruck(b, _eltern) : null;

    /// <summary>
    /// Without a bus, or on a bus that cannot pass descriptors, printing is reported as unavailable
    /// instead of failing later.
    /// </summary>
    public bool KannDrucken => Druck?.KannDrucken ?? false;

    public Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default)
        => Druck?.DruckeAsync(auftrag, abbruch) ?? Task.FromException<bool>(new InvalidOperationException(
            "Ohne Sitzungsbus gibt es kein Druckportal."));

    public void Dispose()
    {
        _druck?.Dispose();
        _druck = null;
    }
}
