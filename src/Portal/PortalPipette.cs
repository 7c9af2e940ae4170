/*
 * Asks the portal's Screenshot interface for PickColor and completes the returned task when the
 * Response signal arrives on the request path. Only one pick runs at a time: _offen and _pfad hold
 * it, and Beende clears them only while the given source is still current. Late replies,
 * cancellations and signals of an older pick therefore leave a newer one alone. The match rule is
 * added before the call is sent.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux.Portal;

/// <summary>Die Pipette über das Portal: <c>PickColor</c> mit je einer <c>Response</c>.</summary>
internal sealed class PortalPipette : IPipette, IDisposable
{
    public const string Bildschirm = "org.freedesktop.portal.Screenshot";

    private readonly DBusVerbindung _bus;
    private readonly Func<string?> _eltern;
    private TaskCompletionSource<Color?>? _offen;
    private string? _pfad;
    int _zaehler;
    bool _getrennt;

    public PortalPipette(DBusVerbindung bus, Func<string?> elternfenster)
    {
        _bus = bus;
        _eltern = elternfenster;
        bus.Signal += Signal;
    }

    /// <summary>
    /// The unique bus name is needed because the request path is built from it.
    /// </summary>
    public bool KannWaehlen => !Getrennt && _bus.Name is not null;

    public bool Getrennt => _getrennt || _bus.Geschlossen;

    public Task<Color?> WaehleAsync(CancellationToken abbruch = default)
    {
        if (abbruch.IsCancellationRequested) return Task.FromCanceled<Color?>(abbruch);
        if (!KannWaehlen || _bus.Name is not string absender) return Task.FromException<Color?>(new InvalidOperationException("Ohne Sitzungsbus gibt es keine Pipette."));
        // A second call while one pick is open resolves to null at once.
        if (_offen is not null) return Task.FromResult<Color?>(null);

        // For example, the third call with sender ":1.42" gives the token "kuonenfarbe3" and the
        // path ".../request/1_42/kuonenfarbe3".
        string token = "kuonenfarbe" + (++_zaehler).ToString(CultureInfo.InvariantCulture);
        string pfad = Portalplan.Anfragepfad(absender, token);
        TaskCompletionSource<Color?> offen = new();
        _offen = offen;
        _pfad = pfad;
        HoereAuf(pfad);

        DBusSchreiber w = new();
        // Matches "sa{sv}": the parent window, then an options array whose only entry is
        // handle_token.
        w.String(_eltern());
        (int, int) feld = w.BeginneFeld(8);
        w.Struktur();
        w.String("handle_token");
        w.VarianteString(token);
        w.BeendeFeld(feld);

        uint serie = _bus.Rufe(Portalplan.Dienst, Portalplan.Objekt, Bildschirm, "PickColor", "sa{sv}", w, antwort =>
        {
            // Replies to a pick that is no longer current are ignored.
            if (!ReferenceEquals(_offen, offen)) return;
            if (antwort.Art == DBusArt.Fehler)
            {
                Beende(offen);
                offen.TrySetException(new InvalidOperationException("xdg-desktop-portal kann keine Farbe wählen (" + antwort.Fehlername + ")."));
                return;
            }
            // A successful reply carries the real request path. If it differs, Signal watches the
            // new path from here on.
            if (antwort.Signatur != "o") return;
            // Meldet das Portal einen anderen Anfragepfad, wird dieser beobachtet.
            string aufgestiegen = antwort.Leser().String();
            if (aufgestiegen == _pfad) return;
            _pfad = aufgestiegen;
            HoereAuf(aufgestiegen);
        });
        if (serie == 0)
        {
            Beende(offen);
            return Task.FromException<Color?>(new InvalidOperationException("Die Anfrage liess sich nicht an das Portal senden."));
        }
        if (abbruch.CanBeCanceled)
        {
            CancellationTokenRegistration anmeldung = abbruch.Register(() =>
            {
                if (!ReferenceEquals(_offen, offen)) return;
                if (!offen.TrySetCanceled(abbruch)) return;
                // The path is read before Beende, because Beende sets it to null. Close then goes
                // to that request object.
                string gegenstand = _pfad!;
                Beende(offen);
                _bus.Rufe(Portalplan.Dienst, gegenstand, Portalplan.Anfrage, "Close", "");
            });
            // The registration is released however the task ends.
            offen.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }
        return offen.Task;
    }

    /// <summary>Gibt die offene Anfrage frei, sofern sie noch die laufende ist.</summary>
    private void Beende(TaskCompletionSource<Color?> offen)
    {
        if (!ReferenceEquals(_offen, offen)) return;
        _offen = null;
        _pfad = null;
    }

    /// <summary>Meldet beim Bus eine Regel für das <c>Response</c>-Signal des Anfragepfads an.</summary>
    private void HoereAuf(string pfad)
    {
        DBusSchreiber w = new();
        w.String($"type='signal',interface='{Portalplan.Anfrage}',member='Response',path='{pfad}'");
        _bus.Rufe("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "AddMatch", "s", w);
    }

    private void Signal(DBusNachricht signal)
    {
        if (signal.Schnittstelle != Portalplan.Anfrage || signal.Methode != "Response"
            || signal.Pfad is null || signal.Pfad != _pfad) return;
        if (_offen is not TaskCompletionSource<Color?> offen) return;
        // State is cleared before completion, so a continuation can start the next pick.
        Beende(offen);

        (uint antwort, Color? farbe) = Portalplan.FarbAntwort(signal);
        // Only code 0 gives the colour, which is still null without a "color" entry. Code 2 for an
        // unexpected signature gives null.
        offen.TrySetResult(antwort == 0 ? farbe : null);
    }

    public void Dispose()
    {
        if (_getrennt) return;
        // Runs once. Getrennt now turns true, so Fensterpipette builds a new pipette.
        _getrennt = true;
        _bus.Signal -= Signal;
        _offen?.TrySetCanceled();
        _offen = null;
    }
}
