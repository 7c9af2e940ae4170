/*
 * Gives a window a colour picker backed by a PortalPipette, which is built on first use from
 * Fensterportal.Bus and rebuilt once the held one reports Getrennt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux.Portal;

/// <summary>Die Pipette eines Fensters: legt die Portalpipette über den Bus des Fensterportals an, sobald dieser bereitsteht, und meldet sonst einen Fehler.</summary>
internal sealed class Fensterpipette : IPipette, IDisposable
{
    private Func<string?> _elternfenster;
    private PortalPipette? _pipette;

    public Fensterpipette(Func<string?> elternfenster)
    {
        _elternfenster = elternfenster;
    }

    private PortalPipette? Pipette
    {
        get
        {
            // A connected pipette is reused. Without an open bus, nothing is built and null is
            // returned.
            if (_pipette is { Getrennt: false } vorhanden) return vorhanden;
            DBusVerbindung? bus = Fensterportal.Bus;
            if (bus is null || bus.Geschlossen) return null;
            return _pipette = new PortalPipette(bus, _elternfenster);
        }
    }

    public bool KannWaehlen => Pipette?.KannWaehlen == true;

    /// <summary>
    /// Without a pipette, the failure comes back as a faulted task rather than a thrown exception.
    /// </summary>
    public Task<Color?> WaehleAsync(CancellationToken abbruch = default)
        => Pipette?.WaehleAsync(abbruch) ?? Task.FromException<Color?>(new InvalidOperationException("Ohne Sitzungsbus gibt es keine Pipette."));

    public void Dispose()
    {
        _pipette?.Dispose();
        _pipette = null;
    }
}
