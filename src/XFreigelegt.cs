using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// XExposeEvent: ein Bereich des Fensters, der neu gezeichnet werden muss.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XFreigelegt
{
    /// <summary>
    /// Field order must match XExposeEvent; Anzahl is the number of following expose events.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
    public int X;
    public int Y;
    public int Breite;
    public int Hoehe;
    public int Anzahl;
}
