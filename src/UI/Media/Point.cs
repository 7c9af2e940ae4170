namespace Wellavik.UI.Media;

/// <summary>Ein Punkt in Einheiten (1 Einheit = 1 Pixel bei Maßstab 1).</summary>
public readonly record struct Point(double X, double Y);
