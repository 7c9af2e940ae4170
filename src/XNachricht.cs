using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Eine von einem fremden Programm zugestellte Nachricht (<c>ClientMessage</c>), etwa ein
/// Fensterbefehl der Fenstersteuerung.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XNachricht
{
    /// <summary>
    /// The data union is read as five longs, which is valid only when Format is 32; the 8- and
    /// 16-bit formats would put their data in other places.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Fenster;
    public nuint NachrichtenTyp;
    public int Format;
    public nint L0, L1, L2, L3, L4;
}
