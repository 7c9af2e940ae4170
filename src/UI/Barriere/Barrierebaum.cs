using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Der lebende Barrierebaum eines Fensters: das Programm baut aus seinen Knoten einen
/// <see cref="BarriereStand"/>, meldet Änderungen mit <see cref="Aktualisiere"/> und bekommt die
/// Aktionen der Hilfsmittel über <see cref="Ausfuehren"/>.</summary>
/// <param name="baue">Baut den Stand des Fensters, wie er gerade ist.</param>
public sealed class Barrierebaum(Func<BarriereStand> baue)
{
    /// <summary>Ein neuer Stand samt den Ereignissen, die zu ihm führten; nur solange aktiv.</summary>
    public event BarriereEreignisse? Ereignisse;

    /// <summary>Der aktuelle Stand; <c>null</c>, solange der Baum nicht aktiv ist.</summary>
    public BarriereStand? Stand { get; private set; }

    /// <summary>Ob jemand zusieht und der Baum Stand und Ereignisse führt.</summary>
    public bool IstAktiv { get; private set; }

    /// <summary>Führt eine Aktion des Programms aus: Knoten, Aktion, zwei Zahlen (Einfügemarke oder
    /// Anfang und Länge, UTF-16), Text und Zahlenwert; gibt zurück, ob sie ausgeführt wurde.</summary>
    public Func<int, BarriereAktion, int, int, string?, double, bool>? Ausfuehren { get; set; }

    /// <summary>Gibt das Rechteck eines Zeichens (Knoten, UTF-16-Stelle) in Einheiten, relativ zum Fenster.</summary>
    public Func<int, int, Rect>? Zeichen { get; set; }

    /// <summary>Beginnt die Verfolgung und baut den Stand.</summary>
    public void Aktiviere()
    {
        IstAktiv = true;
        Stand = baue();
    }

    /// <summary>Beendet die Verfolgung; bis zum nächsten <see cref="Aktiviere"/> gehen keine Ereignisse mehr.</summary>
    public void Deaktiviere()
    {
        IstAktiv = false;
        Stand = null;
    }

    /// <summary>Das Programm hat den Baum geändert: solange aktiv, den Stand neu bauen und die Ereignisse melden.</summary>
    public void Aktualisiere(params ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        if (!IstAktiv) return;
        var stand = Stand = baue();
        Ereignisse?.Invoke(stand, ereignisse);
    }

    /// <summary>Führt eine Aktion auf einem Knoten aus; <paramref name="a1"/>/<paramref name="a2"/> sind
    /// Einfügemarke oder Anfang und Länge (UTF-16), <paramref name="text"/> der neue Wert.</summary>
    public bool FuehreAus(int id, BarriereAktion aktion, int a1 = 0, int a2 = 0, string? text = null) =>
        Ausfuehren?.Invoke(id, aktion, a1, a2, text, 0) ?? false;

    /// <summary>Führt eine Aktion mit einem Zahlenwert auf einem Knoten aus.</summary>
    public bool FuehreAus(int id, BarriereAktion aktion, double wert) =>
        Ausfuehren?.Invoke(id, aktion, 0, 0, null, wert) ?? false;

    /// <summary>Das Rechteck eines Zeichens in Einheiten, relativ zum Fenster; leer, wenn das Programm es nicht sagt.</summary>
    public Rect ZeichenRechteck(int id, int utf16Index) => Zeichen?.Invoke(id, utf16Index) ?? default;
}
