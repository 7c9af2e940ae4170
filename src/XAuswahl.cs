namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Antwort auf eine Auswahlanfrage, XSelectionEvent (Xlib.h).
/// </summary>
internal struct XAuswahl
{
    /// <summary>
    /// Field order must match XSelectionEvent so it overlays the XEvent buffer correctly.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Anfrager;
    public nuint Auswahl;
    public nuint Ziel;
    public nuint Eigenschaft;
    public nuint Zeit;
}
