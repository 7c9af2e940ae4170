/*
 * Mirrors the C XConfigureEvent field for field in sequential layout, so a received event can be
 * read in place; X, Y, Breite and Hoehe carry the new geometry.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Als <c>configure_event</c> zugestellte <c>XConfigureEvent</c>.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XKonfiguration
{
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Ereignis;
    public nuint Fenster;
    public int X, Y, Breite, Hoehe, Rand;
    public nuint Darueber;
    public int Ueberschrieben;    // Bool
}
