namespace Wellavik.UI.Eingabe;

/// <summary>Die Art eines Zeigers.</summary>
public enum ZeigerArt
{
    /// <summary>Ein gebundener Zeiger: die Maus.</summary>
    Gebunden,
    /// <summary>Ein Finger auf einem Berührungsschirm.</summary>
    Beruehrung,
}
