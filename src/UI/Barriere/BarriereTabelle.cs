using Wellavik.UI.Automation;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Bewegung in einer Tabelle eines Stands: Zeilen (Rolle Zeile, Stelle im Satz ab 1),
/// Zellen (Tabelle, Zeile und Spalte ab 0) und Spaltenköpfe (Rolle Spaltenkopf, Stelle im Satz ab 1)
/// irgendwo unter der Tabelle.</summary>
public static class BarriereTabelle
{
    /// <summary>Die Zelle an Zeile und Spalte.</summary>
    public static BarriereKnoten? Zelle(BarriereStand stand, BarriereKnoten tabelle, int zeile, int spalte) =>
        Suche(stand, tabelle, k => k.GitterId == tabelle.Id && k.Zeile == zeile && k.Spalte == spalte);

    /// <summary>Die Zeile mit der Nummer (ab 0).</summary>
    public static BarriereKnoten? Zeile(BarriereStand stand, BarriereKnoten tabelle, int zeile) =>
        Suche(stand, tabelle, k => k.Rolle == AutomationRolle.Zeile && k.PositionImSatz == zeile + 1);

    /// <summary>Der Kopf der Spalte (ab 0).</summary>
    public static BarriereKnoten? KopfDerSpalte(BarriereStand stand, BarriereKnoten tabelle, int spalte) =>
        Suche(stand, tabelle, k => k.Rolle == AutomationRolle.Spaltenkopf && k.PositionImSatz == spalte + 1);

    /// <summary>Der Kopf der Spalte einer Zelle.</summary>
    public static BarriereKnoten? Kopf(BarriereStand stand, BarriereKnoten zelle) =>
        stand.Knoten(zelle.GitterId) is { } tabelle ? KopfDerSpalte(stand, tabelle, zelle.Spalte) : null;

    /// <summary>Der erste Nachfahre, auf den die Bedingung passt, in Baumfolge.</summary>
    private static BarriereKnoten? Suche(BarriereStand stand, BarriereKnoten wurzel, Func<BarriereKnoten, bool> passt)
    {
        var offen = new Stack<BarriereKnoten>();
        offen.Push(wurzel);
        while (offen.TryPop(out var k))
        {
            if (k != wurzel && passt(k)) return k;
            for (int i = k.Kinder.Length - 1; i >= 0; i--)
                if (stand.Knoten(k.Kinder[i]) is { } kind) offen.Push(kind);
        }
        return null;
    }
}
