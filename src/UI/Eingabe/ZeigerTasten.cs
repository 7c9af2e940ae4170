namespace Wellavik.UI.Eingabe;

/// <summary>Die Knöpfe eines Zeigers.</summary>
[Flags]
public enum ZeigerTasten
{
    Keine = 0,
    /// <summary>Der Hauptknopf (links); bei Berührung der Finger.</summary>
    Primaer = 1,
    Rechts = 2,
    Mitte = 4,
    /// <summary>Seitenknopf „zurück“.</summary>
    Seite1 = 8,
    /// <summary>Seitenknopf „vor“.</summary>
    Seite2 = 16,
}
