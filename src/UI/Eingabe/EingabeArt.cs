namespace Wellavik.UI.Eingabe;

/// <summary>
/// Die Art eines <see cref="EingabeEreignis"/>. Berührungen kommen als Zeigerereignisse mit
/// <see cref="ZeigerArt.Beruehrung"/>.
/// </summary>
public enum EingabeArt
{
    Zeigerbewegt,
    Zeigergedrueckt,
    Zeigerlosgelassen,
    /// <summary>Der Zeiger hat das Fenster verlassen oder der Finger ist fort.</summary>
    Zeigerverloren,
    Beruehrungabgebrochen,
    /// <summary>Ein Ziehen läuft über das Fenster.</summary>
    Ablageziehen,
    /// <summary>Ein Ziehen hat das Fenster verlassen.</summary>
    Ablageverlassen,
    /// <summary>Über dem Fenster wurde abgelegt.</summary>
    Ablegen,
    /// <summary>Eine Taste wurde gedrückt oder losgelassen.</summary>
    Taste,
    /// <summary>Das Rad wurde gedreht.</summary>
    Rad,
    /// <summary>Eingegebener Text; er beendet eine offene Komposition.</summary>
    Text,
    /// <summary>Der vorläufige Text einer Komposition; leer, wenn sie verworfen wurde.</summary>
    Komposition,
}
