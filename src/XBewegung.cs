/*
 * Mirrors Xlib's XMotionEvent field by field, so a pointer motion can be read out of the shared
 * event buffer.
 */
namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// XMotionEvent: eine Bewegung des Zeigers im Fenster.
/// </summary>
internal struct XBewegung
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
    public uint Zustand;
    /// <summary>
    /// A single byte, like Xlib's char is_hint, so the int after it sits behind padding.
    /// </summary>
    public byte IstHinweis;
    public int GleicherBildschirm;
}
