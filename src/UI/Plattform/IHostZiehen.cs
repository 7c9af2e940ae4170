using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster, aus dem man Daten in andere Programme ziehen kann.</summary>
public interface IHostZiehen
{
    /// <summary>Ob ein Ziehen hinaus jetzt möglich ist.</summary>
    bool KannZiehenHinaus { get; }

    /// <summary>Zieht die Daten mit dem gehaltenen Zeiger hinaus; das Ergebnis ist die Wirkung beim Ziel.</summary>
    Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt);
}
