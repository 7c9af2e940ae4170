namespace Wellavik.UI.Automation;

/// <summary>Die Rolle eines Elements für Hilfsmittel.</summary>
public enum AutomationRolle
{
    /// <summary>Ein Fenster.</summary>
    Fenster,
    /// <summary>Ein Behälter ohne eigene Bedeutung.</summary>
    Behälter,
    /// <summary>Eine Beschriftung.</summary>
    Kennzeichnung,
    /// <summary>Ein Knopf.</summary>
    Knopf,
    /// <summary>Ein Knopf, der eingerastet bleibt.</summary>
    Umschaltflaeche,
    /// <summary>Ein Kontrollkästchen.</summary>
    Kontrollkaestchen,
    /// <summary>Ein Ein/Aus-Schalter.</summary>
    Schalter,
    /// <summary>Ein Optionsfeld.</summary>
    Optionsfeld,
    /// <summary>Ein Textfeld.</summary>
    Textfeld,
    /// <summary>Ein Feld für ein Kennwort.</summary>
    Passwortfeld,
    /// <summary>Eine Liste.</summary>
    Liste,
    /// <summary>Ein Eintrag einer Liste.</summary>
    Listeneintrag,
    /// <summary>Ein Baum.</summary>
    Baum,
    /// <summary>Ein Eintrag eines Baums.</summary>
    Baumeintrag,
    /// <summary>Die Leiste der Reiter.</summary>
    Reiterleiste,
    /// <summary>Ein Reiter.</summary>
    Reiter,
    /// <summary>Ein Menü.</summary>
    Menue,
    /// <summary>Eine Menüleiste.</summary>
    Menueleiste,
    /// <summary>Ein Menüeintrag.</summary>
    Menueeintrag,
    /// <summary>Ein Rollbalken.</summary>
    Rollbalken,
    /// <summary>Ein rollbarer Bereich.</summary>
    Rollbereich,
    /// <summary>Ein Schieberegler.</summary>
    Schieber,
    /// <summary>Ein Fortschrittsbalken.</summary>
    Fortschrittsbalken,
    /// <summary>Ein Bild.</summary>
    Bild,
    /// <summary>Eine Quickinfo.</summary>
    Quickinfo,
    /// <summary>Ein Kombinationsfeld.</summary>
    Kombinierfeld,
    /// <summary>Ein Drehfeld.</summary>
    Drehfeld,
    /// <summary>Ein Trenner.</summary>
    Trenner,
    /// <summary>Eine Tabelle.</summary>
    Tabelle,
    /// <summary>Eine Zeile einer Tabelle.</summary>
    Zeile,
    /// <summary>Eine Zelle einer Tabelle.</summary>
    Tabellenzelle,
    /// <summary>Der Kopf einer Spalte.</summary>
    Spaltenkopf,
    /// <summary>Ein Verweis.</summary>
    Link,
    /// <summary>Ein verschiebbarer Teiler.</summary>
    Teiler,
    /// <summary>Ein Dialog.</summary>
    Dialog,
    /// <summary>Ein Kalender.</summary>
    Kalender,
    /// <summary>Ein Datumsfeld.</summary>
    Datumsfeld,
    /// <summary>Ein Knopf, der ein Menü öffnet.</summary>
    Menueknopf,
    /// <summary>Ein Suchfeld.</summary>
    Suchfeld,
    /// <summary>Eine Gruppe von Optionsfeldern.</summary>
    Optionsgruppe,
    /// <summary>Eine Werkzeugleiste.</summary>
    Werkzeugleiste,
    /// <summary>Eine Statusleiste.</summary>
    Statusleiste,
    /// <summary>Eine Mitteilung.</summary>
    Mitteilung,
    /// <summary>Ein Dokument.</summary>
    Dokument,
}
