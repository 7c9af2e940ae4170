/*
 * Mirrors the C XKeyEvent in sequential layout, so a received key event can be read in place.
 * Zustand holds the modifier and button mask, and Code holds the hardware keycode to translate.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Als <c>key_press_event</c>/<c>key_release_event</c> zugestellte <c>XKeyEvent</c>.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XTastenEreignis
{
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
    public nuint Wurzel;
    public nuint Unterfenster;
    public nuint Zeit;
    public int X, Y, XWurzel, YWurzel;
    public uint Zustand;
    public uint Code;
    public int GleicherBildschirm;
}
