namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Änderung einer Fenstereigenschaft, XPropertyEvent (Xlib.h).
/// </summary>
internal struct XEigenschaft
{
    /// <summary>
    /// Field order must match XPropertyEvent so the Zustand read from the overlay is correct.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
    public nuint Atom;
    public nuint Zeit;
    // PropertyNewValue (0) oder PropertyDelete (1).
    public int Zustand;
}
