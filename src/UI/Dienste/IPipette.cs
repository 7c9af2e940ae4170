using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Pipette des Systems: eine Farbe vom Bildschirm wählen.</summary>
public interface IPipette
{
    /// <summary>Ob eine Farbe gewählt werden kann.</summary>
    bool KannWaehlen { get; }

    /// <summary>Lässt eine Farbe wählen; abgebrochen ist sie <c>null</c>.</summary>
    Task<Color?> WaehleAsync(CancellationToken abbruch = default);
}
