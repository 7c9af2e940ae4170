using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Eine libwayland-Nachricht (wl_message, wayland-util.h): Name, Signatur und
/// die Schnittstellen der Argumente.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WlMessage
{
    /// <summary>
    /// Both strings are native C strings; Typen has one entry per signature argument.
    /// </summary>
    public unsafe byte* Name;
    public unsafe byte* Signatur;
    public unsafe WlInterface** Typen;
}
