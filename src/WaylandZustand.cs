using Wellavik.UI.Controls;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Wie ein <see cref="WindowState"/> an <c>xdg_toplevel</c> verlangt wird (seit Version 1).</summary>
internal static class WaylandZustand
{
    /// <summary>Was das Fenster inzwischen meldet.</summary>
    public static WindowState ZustandAus(bool maximiert, bool vollbild)
        => vollbild ? WindowState.Fullscreen : maximiert ? WindowState.Maximized : WindowState.Normal;

    /// <summary>Die Folge: Wayland kennt <em>den</em> Zustand nicht, sondern nur Meldungen dazu.</summary>
    /// <remarks>
    /// Die Werte sind die Anfragenummern von <c>xdg_toplevel</c>: 9 <c>set_maximized</c>,
    /// 10 <c>unset_maximized</c>, 11 <c>set_fullscreen</c>, 12 <c>unset_fullscreen</c>,
    /// 13 <c>set_minimized</c>.
    /// </remarks>
    public static uint[] Anfragen(WindowState zustand, bool vollbild)
        => zustand switch
        {
            WindowState.Fullscreen => [11u],
            WindowState.Maximized => vollbild
                ? [12u, 9u]
                : [9u],
            WindowState.Normal => vollbild
                ? [12u, 10u]
                : [10u],
            WindowState.Minimized => [13u],
            _ => [],
        };
}
