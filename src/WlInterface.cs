using System;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Eine libwayland-Schnittstelle (wl_interface, wayland-util.h): Name,
/// Version sowie Anzahl und Beschreibung der Anfragen und der Ereignisse.
/// </summary>
internal struct WlInterface
{
    /// <summary>
    /// Layout must match native wl_interface; Anfragen and Ereignisse each hold their count of
    /// entries.
    /// </summary>
    public unsafe byte* Name;
    public int Version;
    public int AnzahlAnfragen;
    public unsafe WlMessage* Anfragen;
    public int AnzahlEreignisse;
    public unsafe WlMessage* Ereignisse;
}
