/*
 * Converts a uint bit mask of drag actions to DragDropEffects and back, and picks one preferred
 * action from an effects value.
 */
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Linux;

internal static class WaylandZiehen
{
    public const uint Keine = 0;
    public const uint Kopieren = 1;
    public const uint Verschieben = 2;
    public const uint Fragen = 4;

    /// <summary>
    /// The Fragen bit counts as Copy, so 6 (Verschieben|Fragen) yields Copy|Move.
    /// </summary>
    public static DragDropEffects Wirkungen(uint aktionen) =>
        ((aktionen & (Kopieren | Fragen)) != 0 ? DragDropEffects.Copy : DragDropEffects.None) |
        ((aktionen & Verschieben) != 0 ? DragDropEffects.Move : DragDropEffects.None);

    /// <summary>
    /// This direction never sets the Fragen bit.
    /// </summary>
    public static uint Aktionen(DragDropEffects wirkungen) =>
        (uint)((((int)wirkungen & (int)DragDropEffects.Copy) != 0 ? Kopieren : Keine) |
               (((int)wirkungen & (int)DragDropEffects.Move) != 0 ? Verschieben : Keine));

    /// <summary>
    /// Move outranks Copy, so Copy|Move gives Verschieben (2).
    /// </summary>
    public static uint Bevorzugt(DragDropEffects wirkung) =>
        ((int)wirkung & (int)DragDropEffects.Move) != 0
            ? Verschieben
            : ((int)wirkung & (int)DragDropEffects.Copy) != 0 ? Kopieren : Keine;
}
