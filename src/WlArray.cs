using System;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Eine Wayland-Datenmenge (wl_array, wayland-util.h): Größe, belegter Platz
/// und Zeiger auf die Daten.
/// </summary>
internal struct WlArray
{
    /// <summary>
    /// Field order must match native wl_array, size before allocation.
    /// </summary>
    public nuint Groesse;
    public nuint Belegt;
    public unsafe void* Daten;
}
