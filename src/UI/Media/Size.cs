namespace Wellavik.UI.Media;

/// <summary>Eine Größe in Einheiten.</summary>
public readonly record struct Size(double Width, double Height);
