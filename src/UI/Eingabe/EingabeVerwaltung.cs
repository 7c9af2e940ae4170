namespace Wellavik.UI.Eingabe;

/// <summary>
/// Wertet Ablagen auf einem Fenster aus: der Empfänger der Ablageereignisse setzt hier, noch während er
/// das Ereignis behandelt, was das Ziel unter dem Zeiger annimmt und was die Ablage bewirkt hat.
/// </summary>
public class EingabeVerwaltung
{
    /// <summary>Die Wirkung, die das Element unter dem Zeiger annimmt.</summary>
    public DragDropEffects AblageWirkung { get; set; }

    /// <summary>Die Wirkung, die die letzte Ablage ausgeführt hat.</summary>
    public DragDropEffects AblageErgebnis { get; set; }
}
