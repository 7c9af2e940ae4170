namespace Wellavik.UI.Eingabe;

/// <summary>Die Standardformen des Mauszeigers, fortlaufend von 0 bis 13.</summary>
public enum CursorArt
{
    Pfeil,
    Text,
    Zeiger,
    Warten,
    Fortschritt,
    Fadenkreuz,
    Hilfe,
    NichtErlaubt,
    Gehen,
    NordSued,
    OstWest,
    NordostSuedwest,
    NordwestSuedost,
    /// <summary>Kein sichtbarer Zeiger.</summary>
    Verborgen,
}
