using System;
using System.Collections.Generic;
using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;

namespace Wellavik.UI.Hosts.Linux.Barriere;

/// <summary>
/// Die reine Übersetzung vom Wort der Barriere in AT-SPI-Begriffe.
///
/// Alles hier ist eine Abbildung ohne Seiteneffekt und ohne den Bus.
/// Rollennummern, Bitfelder, Pfade und Ereignisarten sind die, die ein
/// Leser von AT-SPI in atspi-constants.h nachschlägt.
/// </summary>
internal static class AtspiUebersetzung
{
    /// <summary>Die Kennung des Bodens: der unsichtbare Wurzelknoten eines jeden Programms.</summary>
    public const int Anwendung = -1;

    /// <summary>Der Pfad eines Knotens. Der Boden ist /org/a11y/atspi/accessible/root.</summary>
    public static string Pfad(int id) =>
        id == Anwendung
            ? Wurzelpfad
            : Praefix + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Die Kennung zu einem Pfad; 0 für einen fremden.</summary>
    public static int Kennung(string pfad)
    {
        // The root path is checked before the prefix test, because it also starts with the prefix
        // and its tail "root" would otherwise parse as no number and map to 0.
        if (pfad == Wurzelpfad)
            return Anwendung;
        // Ten digits is the most an int can need, so a longer tail is rejected before parsing; 0
        // stands for "not one of ours" and is never a valid node id.
        if (pfad is null
            || !pfad.StartsWith(Praefix, System.StringComparison.Ordinal)
            || pfad.Length > Praefix.Length + 10)
            return 0;
        // NumberStyles.None refuses signs, spaces and separators, so "/…/-5" or "/…/ 7" map to 0
        // and only the exact form produced by Pfad round-trips.
        return int.TryParse(
                   pfad.AsSpan(Praefix.Length), NumberStyles.None,
                   CultureInfo.InvariantCulture, out var id) && id > 0
            ? id
            : 0;
    }

    /// <summary>
    /// Die AT-SPI-Rolle eines Knotens. Ein Dialog, der eine Meldung ist,
    /// wird als Warnung (alert) gemeldet.
    /// </summary>
    public static uint Rolle(BarriereKnoten k) => k.Rolle == AutomationRolle.Dialog && k.Meldung
        ? 2u
        : Rolle(k.Rolle);

    /// <summary>Die Rolle des Wortschatzes, ohne die Meldung zu kennen.</summary>
    public static uint Rolle(AutomationRolle rolle) => rolle switch
    {
        AutomationRolle.Fenster => 23u,             // frame
        AutomationRolle.Behälter => 39u,            // panel
        AutomationRolle.Kennzeichnung => 29u,       // label
        AutomationRolle.Knopf => 43u,               // push button
        AutomationRolle.Umschaltflaeche => 62u,     // toggle button
        AutomationRolle.Kontrollkaestchen => 7u,    // check box
        AutomationRolle.Schalter => 62u,            // toggle button
        AutomationRolle.Optionsfeld => 44u,         // radio button
        AutomationRolle.Textfeld => 79u,            // entry
        AutomationRolle.Passwortfeld => 40u,        // password text
        AutomationRolle.Liste => 31u,               // list
        AutomationRolle.Listeneintrag => 32u,       // list item
        AutomationRolle.Baum => 65u,                // tree
        AutomationRolle.Baumeintrag => 91u,         // tree item
        AutomationRolle.Reiterleiste => 38u,        // page tab list
        AutomationRolle.Reiter => 37u,              // page tab
        AutomationRolle.Menue => 33u,               // menu
        AutomationRolle.Menueleiste => 34u,         // menu bar
        AutomationRolle.Menueeintrag => 35u,        // menu item
        AutomationRolle.Rollbalken => 48u,          // scroll bar
        AutomationRolle.Rollbereich => 49u,         // scroll pane
        AutomationRolle.Schieber => 51u,            // slider
        AutomationRolle.Fortschrittsbalken => 42u,  // progress bar
        AutomationRolle.Bild => 27u,                // image
        AutomationRolle.Quickinfo => 64u,           // tool tip
        AutomationRolle.Kombinierfeld => 11u,       // combo box
        AutomationRolle.Drehfeld => 52u,            // spin button
        AutomationRolle.Trenner => 50u,             // separator
        AutomationRolle.Tabelle => 55u,             // table
        AutomationRolle.Zeile => 90u,               // table row
        AutomationRolle.Tabellenzelle => 56u,       // table cell
        AutomationRolle.Spaltenkopf => 57u,         // table column header
        AutomationRolle.Link => 88u,                // link
        AutomationRolle.Teiler => 50u,              // separator
        AutomationRolle.Dialog => 16u,              // dialog
        AutomationRolle.Kalender => 5u,             // calendar
        AutomationRolle.Datumsfeld => 12u,          // date editor
        AutomationRolle.Menueknopf => 129u,         // push button menu
        AutomationRolle.Suchfeld => 79u,            // entry
        AutomationRolle.Optionsgruppe => 39u,       // panel
        AutomationRolle.Werkzeugleiste => 63u,      // tool bar
        AutomationRolle.Statusleiste => 54u,        // status bar
        AutomationRolle.Mitteilung => 101u,         // notification
        _ => 67u,                                   // unknown
    };

    /// <summary>Der Name einer Rolle, wie AT-SPI ihn nennt.</summary>
    public static string Rollenname(uint rolle) => rolle switch
    {
        23 => "frame",
        88 => "link",
        16 => "dialog",
        2 => "alert",
        39 => "panel",
        5 => "calendar",
        12 => "date editor",
        29 => "label",
        43 => "push button",
        129 => "push button menu",
        62 => "toggle button",
        7 => "check box",
        44 => "radio button",
        79 => "entry",
        40 => "password text",
        31 => "list",
        32 => "list item",
        65 => "tree",
        91 => "tree item",
        38 => "page tab list",
        37 => "page tab",
        33 => "menu",
        34 => "menu bar",
        35 => "menu item",
        48 => "scroll bar",
        49 => "scroll pane",
        51 => "slider",
        42 => "progress bar",
        27 => "image",
        64 => "tool tip",
        11 => "combo box",
        52 => "spin button",
        50 => "separator",
        55 => "table",
        90 => "table row",
        56 => "table cell",
        57 => "table column header",
        63 => "tool bar",
        54 => "status bar",
        101 => "notification",
        _ => "unknown",
    };

    /// <summary>
    /// Die beiden Bitfelder der Zustände: die unteren und die oberen 32 Bits.
    /// </summary>
    public static (uint Lage, uint Lage2) Zustand(BarriereKnoten k, bool fokussiert)
    {
        // AT-SPI sends the state set as two uint32 words; building one 64-bit value lets bits
        // above 31 (CHECKABLE 41, HAS_POPUP 42, READ_ONLY 43, INDETERMINATE 32) be set by number
        // and split once at the end.
        ulong bits = 0;
        void Setze(int bit) => bits |= 1UL << bit;

        var zustand = k.Zustand;
        // An empty rectangle means the node is not laid out, so it reports neither VISIBLE nor
        // SHOWING.
        if (!k.Rechteck.IsEmpty)
        {
            Setze(30); // VISIBLE
            Setze(25); // SHOWING
        }

        if ((zustand & AutomationZustand.Aktiviert) != 0)
        {
            Setze(8);  // ENABLED
            Setze(24); // SENSITIVE
        }
        if ((zustand & AutomationZustand.Fokussierbar) != 0)
            Setze(11); // FOCUSABLE
        // The caller's focus flag wins even when the node's own state lacks Fokussiert, so the
        // node the host treats as focused is always reported FOCUSED.
        if (fokussiert || (zustand & AutomationZustand.Fokussiert) != 0)
            Setze(12); // FOCUSED
        if ((zustand & AutomationZustand.Gewaehlt) != 0)
            Setze(23); // SELECTED
        var muster = k.Muster;
        if ((muster & AutomationMuster.Auswahleintrag) != 0)
            Setze(22); // SELECTABLE
        if ((muster & AutomationMuster.Umschaltung) != 0)
            Setze(41); // CHECKABLE
        if ((muster & AutomationMuster.Umschaltung) != 0
            && k.Umschaltzustand == ToggleState.Ein)
            Setze(4);  // CHECKED
        // CHECKED comes from either the toggle pattern being On or the Gekennzeichnet state; both
        // set the same bit, so either source alone is enough.
        if ((zustand & AutomationZustand.Gekennzeichnet) != 0)
            Setze(4);  // CHECKED
        if ((zustand & AutomationZustand.Unbestimmt) != 0
            || k.Umschaltzustand == ToggleState.Gemischt)
            Setze(32); // INDETERMINATE
        // A leaf with the expand pattern gets neither EXPANDABLE nor EXPANDED/COLLAPSED, matching
        // Aktionen, which offers it no expand or collapse action.
        if ((muster & AutomationMuster.Aufklappung) != 0
            && k.Klappzustand != ExpandCollapseState.Blatt)
        {
            Setze(9);  // EXPANDABLE
            Setze(k.Klappzustand == ExpandCollapseState.Ausgeklappt
                ? 10   // EXPANDED
                : 5);  // COLLAPSED
        }

        // READ_ONLY and EDITABLE are exclusive here: a read-only state or read-only value
        // suppresses EDITABLE even on a text node.
        if ((zustand & AutomationZustand.SchreibGeschützt) != 0
            || ((muster & AutomationMuster.Wert) != 0 && k.WertNurLesen))
            Setze(43); // READ_ONLY
        else if ((muster & AutomationMuster.Text) != 0
                 || (zustand & AutomationZustand.Bearbeitbar) != 0)
            Setze(7);  // EDITABLE
        if ((muster & AutomationMuster.Text) != 0)
            Setze((zustand & AutomationZustand.Mehrzeilig) != 0
                ? 17   // MULTI_LINE
                : 26); // SINGLE_LINE
        if ((zustand & AutomationZustand.Mehrfachauswahl) != 0 || k.Mehrfachauswahl)
            Setze(18); // MULTISELECTABLE
        if ((zustand & AutomationZustand.HatPopup) != 0)
            Setze(42); // HAS_POPUP
        if (k.Hilfetext.Length > 0)
            Setze(13); // HAS_TOOLTIP
        // Every window and dialog reports ACTIVE and every dialog MODAL, regardless of actual
        // activation.
        if (k.Rolle is AutomationRolle.Fenster or AutomationRolle.Dialog)
            Setze(1);  // ACTIVE
        if (k.Rolle == AutomationRolle.Dialog)
            Setze(16); // MODAL
        switch (k.TeilerAusrichtung)
        {
            case AutomationOrientation.Waagerecht:
                Setze(14); // HORIZONTAL
                break;
            case AutomationOrientation.Senkrecht:
                Setze(29); // VERTICAL
                break;
        }

        // Example: bits 4 and 41 give Lage 0x10 and Lage2 0x200 (41 − 32 = 9).
        return ((uint)bits, (uint)(bits >> 32));
    }

    /// <summary>Die Schnittstellen, die ein Knoten über den Bus anbietet.</summary>
    public static List<string> Schnittstellen(BarriereKnoten k)
    {
        var schnittstellen = new List<string>
        {
            "org.a11y.atspi.Accessible",
            "org.a11y.atspi.Component",
        };
        // Action is offered exactly when Aktionen yields at least one entry, so the two lists stay
        // consistent.
        if (Aktionen(k).Count > 0)
            schnittstellen.Add("org.a11y.atspi.Action");
        if ((k.Muster & AutomationMuster.Bereich) != 0)
            schnittstellen.Add("org.a11y.atspi.Value");
        // A password value without the text pattern still gets Text and EditableText, so its
        // length and caret can be queried.
        if ((k.Muster & AutomationMuster.Text) != 0
            || ((k.Muster & AutomationMuster.Wert) != 0 && k.Kennwort))
        {
            schnittstellen.Add("org.a11y.atspi.Text");
            schnittstellen.Add("org.a11y.atspi.EditableText");
        }
        if ((k.Muster & AutomationMuster.Auswahl) != 0)
            schnittstellen.Add("org.a11y.atspi.Selection");
        if ((k.Muster & AutomationMuster.Tabelle) != 0)
            schnittstellen.Add("org.a11y.atspi.Table");
        if ((k.Muster & AutomationMuster.Tabellenzelle) != 0)
            schnittstellen.Add("org.a11y.atspi.TableCell");
        return schnittstellen;
    }

    /// <summary>
    /// Die Aktionen, als Liste der Namen in der Folge der Nummern.
    /// </summary>
    public static List<(string Name, BarriereAktion Aktion)> Aktionen(BarriereKnoten k)
    {
        // The list order is the action index the bus uses; click, toggle, expand/collapse, select,
        // scroll into view, each only if its pattern is present.
        var aktionen = new List<(string, BarriereAktion)>();
        if ((k.Muster & AutomationMuster.Aufruf) != 0)
            aktionen.Add(("click", BarriereAktion.Aufrufen));
        if ((k.Muster & AutomationMuster.Umschaltung) != 0)
            aktionen.Add(("toggle", BarriereAktion.Umschalten));
        // Only one of collapse or expand is offered, chosen by the current state, so the action at
        // a given index can change when the node is expanded.
        if ((k.Muster & AutomationMuster.Aufklappung) != 0
            && k.Klappzustand != ExpandCollapseState.Blatt)
            aktionen.Add(k.Klappzustand == ExpandCollapseState.Ausgeklappt
                ? ("collapse", BarriereAktion.Zuklappen)
                : ("expand", BarriereAktion.Aufklappen));
        if ((k.Muster & AutomationMuster.Auswahleintrag) != 0)
            aktionen.Add(("select", BarriereAktion.Auswaehlen));
        if ((k.Muster & AutomationMuster.Rollansicht) != 0)
            aktionen.Add(("scroll into view", BarriereAktion.SichtbarMachen));
        return aktionen;
    }

    /// <summary>Die sichtbaren Attribute, die Zahlen als Zeichenketten.</summary>
    public static List<(string Name, string Wert)> Attribute(BarriereKnoten k)
    {
        // Numbers are written with the invariant culture so the strings never carry locale
        // separators.
        string Text(int w) => w.ToString(CultureInfo.InvariantCulture);
        var ergebnis = new List<(string, string)>
        {
            ("toolkit", "Wellavik.UI"),
            ("id", "k" + Text(k.Id)),
        };
        // Zero counts as unset, so level, posinset and setsize appear only when positive.
        if (k.Ebene > 0) ergebnis.Add(("level", Text(k.Ebene)));
        if (k.PositionImSatz > 0) ergebnis.Add(("posinset", Text(k.PositionImSatz)));
        if (k.SatzGroesse > 0) ergebnis.Add(("setsize", Text(k.SatzGroesse)));
        // Zeile, Spalte und Umfang melden die, die sie haben. Die Zeilenzahl
        // einer Zeile nimmt die Stellung, die die Tabelle ihr gegeben hat.
        if (k.Rolle == AutomationRolle.Zeile && k.PositionImSatz > 0)
            ergebnis.Add(("rowindex", Text(k.PositionImSatz)));
        else if (k.Zeile >= 0)
            ergebnis.Add(("rowindex", Text(k.Zeile + 1)));
        // Zeile and Spalte are zero-based and reported one-based: Spalte 0 becomes colindex "1"; a
        // column header uses its already one-based set position.
        if (k.Rolle == AutomationRolle.Tabellenzelle && k.Spalte >= 0)
            ergebnis.Add(("colindex", Text(k.Spalte + 1)));
        else if (k.Rolle == AutomationRolle.Spaltenkopf && k.PositionImSatz > 0)
            ergebnis.Add(("colindex", Text(k.PositionImSatz)));
        if (k.ZeilenAnzahl > 0) ergebnis.Add(("rowcount", Text(k.ZeilenAnzahl)));
        if (k.Rolle == AutomationRolle.Tabelle && k.SpaltenAnzahl > 0)
            ergebnis.Add(("colcount", Text(k.SpaltenAnzahl)));
        // Any live setting other than Aus and Ankündigend is reported as "polite".
        if (k.Live != AutomationLiveSetting.Aus)
            ergebnis.Add(("live", k.Live == AutomationLiveSetting.Ankündigend
                ? "assertive" : "polite"));
        // Die Rollen, die AT-SPI nicht kennt, als aria-Markup.
        if (k.Rolle == AutomationRolle.Suchfeld)
            ergebnis.Add(("xml-roles", "searchbox"));
        else if (k.Rolle == AutomationRolle.Optionsgruppe)
            ergebnis.Add(("xml-roles", "radiogroup"));
        return ergebnis;
    }

    /// <summary>
    /// Eine Ausdehnung für GetExtents in Bildpunkten: relativ zum Eltern,
    /// zum Fenster oder, mit dem Ursprung des Fensters, zum Bildschirm.
    /// </summary>
    public static (int X, int Y, int Breite, int Hoehe) Ausdehnung(
        Media.Rect einheiten, double skalierung, uint art,
        (int X, int Y) fensterUrsprung, Media.Rect eltern)
    {
        // An empty rectangle yields all zeros for every coordinate type, without adding the window
        // origin.
        if (einheiten.IsEmpty)
            return (0, 0, 0, 0);
        // The parent offset is subtracted in layout units before scaling, so the difference is
        // rounded once instead of rounding two values.
        double x = einheiten.X, y = einheiten.Y;
        // ATSPI_COORD_TYPE_PARENT
        if (art == 2u)
        {
            x -= eltern.X;
            y -= eltern.Y;
        }

        // Example: x 10.3 at scale 1.5 gives 15.45, rounded to 15; width and height are scaled and
        // rounded independently, so an edge can be off by one pixel.
        var xp = (int)System.Math.Round(x * skalierung);
        var yp = (int)System.Math.Round(y * skalierung);
        // ATSPI_COORD_TYPE_SCREEN
        if (art == 0u)
        {
            // Screen coordinates add the window origin after scaling because the origin is already
            // in pixels; window coordinates (type 1) skip both adjustments.
            xp += fensterUrsprung.X;
            yp += fensterUrsprung.Y;
        }

        return (xp, yp,
            (int)System.Math.Round(einheiten.Width * skalierung),
            (int)System.Math.Round(einheiten.Height * skalierung));
    }

    /// <summary>
    /// Die Zahl der Unicode-Zeichen einer Zeichenkette, als D-Bus-Int32.
    /// </summary>
    public static int ZeichenAnzahl(string text)
    {
        return ZuUnicode(text, text.Length);
    }

    /// <summary>
    /// Ein Wert, Länge, Einfüge- oder Auswahlmarke, aus der Zählung in
    /// UTF-16-Einheiten, die .NET führt, in die Zählung in Unicode-Zeichen,
    /// die AT-SPI führt.
    /// </summary>
    /// <remarks>
    /// Ein Ersatzpaar zählt als ein Zeichen; ein Ersatzzeichen, das allein
    /// steht, zählt für sich.
    /// </remarks>
    public static int ZuUnicode(string text, int utf16)
    {
        // Out-of-range offsets are clamped, so a negative value gives 0 and a value past the end
        // gives the full character count.
        utf16 = System.Math.Clamp(utf16, 0, text.Length);
        var zeichen = 0;
        var i = 0;
        // Stepping from a count that splits a surrogate pair moves past it and counts the whole
        // pair: "a😀" with utf16 2 gives 2, the same as 3.
        while (i < utf16)
        {
            i += Schritt(text, i);
            zeichen++;
        }
        return zeichen;
    }

    /// <summary>Die UTF-16-Zahl zur Zeichen-ID.</summary>
    public static int ZuUtf16(string text, int zeichen)
    {
        var i = 0;
        // Stops at the string end, so a character index past the end returns text.Length.
        for (var gezaehlt = 0; gezaehlt < zeichen && i < text.Length; gezaehlt++)
            i += Schritt(text, i);
        return i;
    }

    /// <summary>Die Länge einer Einheit: 2 an einem Ersatzpaar, das zusammengehört.</summary>
    internal static int Schritt(string text, int i) =>
        char.IsHighSurrogate(text[i]) && i + 1 < text.Length
        && char.IsLowSurrogate(text[i + 1])
            ? 2
            : 1;

    /// <summary>
    /// Die Signale zu einem Ereignis der Barriere.
    ///
    /// Zielknoten, Schnittstelle, Signal, Detail, Argument 1, Argument 2, Ding.
    /// Der Stand ist der neue.
    /// </summary>
    public static void Signale(
        BarriereStand stand, BarriereEreignis e,
        List<(int Knoten, string Schnittstelle, string Eigenschaft,
              string Detail, int Argument, int Argument2, string Ding)> ziel)
    {
        // May be null when the node is gone from the new state; only the Eigenschaften case
        // dereferences it and it is guarded.
        var knoten = stand.Knoten(e.Id);
        switch (e.Art)
        {
            case BarriereEreignisArt.Erzeugt:
            case BarriereEreignisArt.StrukturGeaendert:
                // Creation and structure change both announce an added child on the node itself,
                // with the root id as index argument and no child object.
                ziel.Add((e.Id, Ereignis, "ChildrenChanged", "add", Anwendung, 0, null));
                break;
            case BarriereEreignisArt.Entfernt:
                // Removal is reported on the tree root, since the removed node no longer exists in
                // the new state; its id travels as second argument.
                ziel.Add((stand.Wurzel.Id, Ereignis, "ChildrenChanged", "remove",
                    Anwendung, e.Id, null));
                break;
            case BarriereEreignisArt.FokusGeaendert:
                // Focus sends both a focused state change and a Focus event.
                ziel.Add((e.Id, Ereignis, "StateChanged", "focused", 1, 0, null));
                ziel.Add((e.Id, EreignisFokus, "Focus", "", 0, 0, null));
                break;
            case BarriereEreignisArt.Eigenschaften when knoten is not null:
                // Feldweise: "name" trägt den neuen Namen als Ding,
                // "accessible-value" trägt nichts und der Empfänger holt.
                if ((e.Eigenschaften & BarriereEigenschaft.Name) != 0)
                    ziel.Add((e.Id, Ereignis, "PropertyChange", "accessible-name", 0, 0,
                        knoten.Name));
                if ((e.Eigenschaften & BarriereEigenschaft.Hilfetext) != 0)
                    ziel.Add((e.Id, Ereignis, "PropertyChange", "accessible-description",
                        0, 0, knoten.Hilfetext));
                // A toggle always sends both "checked" (1 when Ein) and "indeterminate" (1 when
                // Gemischt), so a change into or out of the mixed state clears the other flag.
                if ((e.Eigenschaften & BarriereEigenschaft.Umschaltzustand) != 0)
                {
                    ziel.Add((e.Id, Ereignis, "StateChanged", "checked",
                        knoten.Umschaltzustand == ToggleState.Ein ? 1 : 0, 0, null));
                    ziel.Add((e.Id, Ereignis, "StateChanged", "indeterminate",
                        knoten.Umschaltzustand == ToggleState.Gemischt ? 1 : 0, 0, null));
                }
                if ((e.Eigenschaften & BarriereEigenschaft.Offen) != 0)
                    ziel.Add((e.Id, Ereignis, "StateChanged", "expanded",
                        knoten.Klappzustand == ExpandCollapseState.Ausgeklappt ? 1 : 0,
                        0, null));
                // One Zustand flag always sends both selected and enabled, whichever of them
                // changed.
                if ((e.Eigenschaften & BarriereEigenschaft.Zustand) != 0)
                {
                    ziel.Add((e.Id, Ereignis, "StateChanged", "selected",
                        (knoten.Zustand & AutomationZustand.Gewaehlt) != 0 ? 1 : 0, 0, null));
                    ziel.Add((e.Id, Ereignis, "StateChanged", "enabled",
                        (knoten.Zustand & AutomationZustand.Aktiviert) != 0 ? 1 : 0, 0, null));
                }
                if ((e.Eigenschaften & BarriereEigenschaft.Wert) != 0)
                    ziel.Add((e.Id, Ereignis, "PropertyChange", "accessible-value", 0, 0,
                        null));
                // Password text is never sent as content; a change is reported as inserting the
                // whole current value at offset 0.
                if ((e.Eigenschaften & BarriereEigenschaft.Inhalt) != 0
                    && (knoten.Muster & AutomationMuster.Text) != 0 && !knoten.Kennwort)
                    // Die Länge in Zeichen, nicht in UTF-16-Einheiten.
                    ziel.Add((e.Id, Ereignis, "TextChanged", "insert", 0,
                        ZeichenAnzahl(knoten.Wert), knoten.Wert));
                // The caret is converted from UTF-16 units to characters against the current
                // value.
                if ((e.Eigenschaften & BarriereEigenschaft.Einfuegemarke) != 0)
                    ziel.Add((e.Id, Ereignis, "TextCaretMoved", "", ZuUnicode(knoten.Wert, knoten.Text.Caret), 0, null));
                if ((e.Eigenschaften & BarriereEigenschaft.Auswahl) != 0)
                    ziel.Add((e.Id, Ereignis, "SelectionChanged", "", 0, 0, null));
                break;
            case BarriereEreignisArt.Ankuendigung:
            case BarriereEreignisArt.Warnung:
                // Assertive urgency maps to politeness 2, any other to 1.
                ziel.Add((e.Id, Ereignis, "Announcement", "",
                    e.Dringlichkeit == AutomationLiveSetting.Ankündigend ? 2 : 1, 0,
                    e.Text));
                break;
        }
    }

    private const string Wurzelpfad = "/org/a11y/atspi/accessible/root";
    private const string Praefix = "/org/a11y/atspi/accessible/";
    private const string Ereignis = "org.a11y.atspi.Event.Object";
    private const string EreignisFokus = "org.a11y.atspi.Event.Focus";
}
