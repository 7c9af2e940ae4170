namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Anfrage eines anderen Programms an den Besitzer einer Auswahl,
/// XSelectionRequestEvent (Xlib.h).
/// </summary>
internal struct XAuswahlAnfrage
{
    /// <summary>
    /// Field order must match XSelectionRequestEvent; Besitzer precedes Anfrager, unlike in
    /// XAuswahl.
    /// </summary>
    public int Typ;
    public nuint Serie;
    public int Gesendet;
    public nint Display;
    public nuint Besitzer;
    public nuint Anfrager;
    public nuint Auswahl;
    public nuint Ziel;
    public nuint Eigenschaft;
    public nuint Zeit;
}
