namespace Wellavik.UI.Automation;

/// <summary>Der Zustand eines Umschalters.</summary>
public enum ToggleState
{
    /// <summary>Aus.</summary>
    Aus,
    /// <summary>Ein.</summary>
    Ein,
    /// <summary>Weder noch.</summary>
    Gemischt,
}
