namespace Wellavik.UI.Automation;

/// <summary>Die Ausrichtung eines Elements.</summary>
public enum AutomationOrientation
{
    /// <summary>Keine.</summary>
    Keine,
    /// <summary>Waagerecht.</summary>
    Waagerecht,
    /// <summary>Senkrecht.</summary>
    Senkrecht,
}
