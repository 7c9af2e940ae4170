namespace Wellavik.UI.Media;

/// <summary>Eine Farbe aus Rot, Grün und Blau; gleich ist, was in allen drei Anteilen gleicht.</summary>
public readonly record struct Color
{
    /// <summary>Der Rotanteil.</summary>
    public byte R { get; private init; }
    /// <summary>Der Grünanteil.</summary>
    public byte G { get; private init; }
    /// <summary>Der Blauanteil.</summary>
    public byte B { get; private init; }

    /// <summary>Die Farbe aus den drei Anteilen.</summary>
    public static Color FromRgb(byte r, byte g, byte b) => new() { R = r, G = g, B = b };
}
