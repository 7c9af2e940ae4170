namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Der gemeinsame Kopf aller Ereignisse, XAnyEvent (Xlib.h).
/// </summary>
internal struct XIrgendein
{
    /// <summary>
    /// Matches the header every XEvent form shares, so it can be read whatever Typ is.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
}
