namespace Wellavik.UI.Controls;

/// <summary>Der Zustand eines Fensters.</summary>
public enum WindowState
{
    /// <summary>Gewöhnliche Größe.</summary>
    Normal,
    /// <summary>Verkleinert (ikonifiziert).</summary>
    Minimized,
    /// <summary>Maximiert.</summary>
    Maximized,
    /// <summary>Vollbild.</summary>
    Fullscreen,
}
