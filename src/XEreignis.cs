/*
 * Lays every handled X event shape over offset zero of one 192-byte buffer, so code reads Typ
 * first and then uses the view that Typ selects.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Der Ereignis-Puffer von Xlib (XEvent): 192 Bytes, jede Ereignisform
/// liegt ab Versatz 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 192)]
internal struct XEreignis
{
    /// <summary>
    /// Typ overlaps the first int of every view; only the view that matches its value holds
    /// meaningful fields.
    /// </summary>
    [FieldOffset(0)] public int Typ;
    [FieldOffset(0)] public XIrgendein Irgendein;
    [FieldOffset(0)] public XTastenEreignis Taste;
    [FieldOffset(0)] public XBewegung Bewegung;
    [FieldOffset(0)] public XGrenze Grenze;
    [FieldOffset(0)] public XFreigelegt Freigelegt;
    [FieldOffset(0)] public XKonfiguration Konfiguration;
    [FieldOffset(0)] public XNachricht Nachricht;
    [FieldOffset(0)] public XAuswahlAnfrage AuswahlAnfrage;
    [FieldOffset(0)] public XAuswahl Auswahl;
    [FieldOffset(0)] public XEigenschaft Eigenschaft;
}
