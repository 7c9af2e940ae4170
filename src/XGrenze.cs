/*
 * Mirrors Xlib's XCrossingEvent, read from the shared event buffer when the pointer enters or
 * leaves a window.
 */
namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// XCrossingEvent: der Zeiger betritt oder verlässt ein Fenster.
/// </summary>
internal struct XGrenze
{
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
    public nuint Wurzel;
    public nuint Unterfenster;
    public nuint Zeit;
    public int X;
    public int Y;
    public int XWurzel;
    public int YWurzel;
    /// <summary>
    /// Modus and Detail carry Xlib's crossing mode and detail codes as plain ints.
    /// </summary>
    public int Modus;
    public int Detail;
    public int GleicherBildschirm;
    public int Fokus;
    public uint Zustand;
}
