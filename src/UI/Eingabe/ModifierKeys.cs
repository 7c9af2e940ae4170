namespace Wellavik.UI.Eingabe;

/// <summary>Die gehaltenen Stellungstasten.</summary>
[Flags]
public enum ModifierKeys
{
    Keine = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    /// <summary>Die Logo- (Windows-, Super-) Taste.</summary>
    Logo = 8,
}
