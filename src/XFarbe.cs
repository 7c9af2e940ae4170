using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Eine Farbe von Xlib (XColor): Bildpunktwert, Rot, Grün, Blau und die
/// Flags, welche Anteile gelten.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XFarbe
{
    /// <summary>
    /// Sequential layout must match XColor; the trailing pad byte keeps the native size.
    /// </summary>
    public nuint Pixel;
    public ushort Rot;
    public ushort Gruen;
    public ushort Blau;
    public byte Flags;
    public byte Rest;  /* Füllbyte */
}
