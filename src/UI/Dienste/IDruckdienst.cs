namespace Wellavik.UI.Dienste;

/// <summary>Der Druck des Systems.</summary>
public interface IDruckdienst
{
    /// <summary>Ob gedruckt werden kann.</summary>
    bool KannDrucken { get; }

    /// <summary>Druckt den Auftrag nach dem Druckdialog; abgebrochen ist das Ergebnis <c>false</c>.</summary>
    Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default);
}
