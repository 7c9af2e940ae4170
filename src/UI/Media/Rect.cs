namespace Wellavik.UI.Media;

/// <summary>Ein Rechteck in Einheiten; <c>default</c> ist leer und steht für „kein Rechteck“.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    /// <summary>Ob das Rechteck keine Fläche hat.</summary>
    public bool IsEmpty => !(Width > 0 && Height > 0);

    /// <summary>Ob der Punkt im Rechteck liegt (linke und obere Kante eingeschlossen, rechte und untere nicht).</summary>
    public bool Contains(Point p) => p.X >= X && p.Y >= Y && p.X < X + Width && p.Y < Y + Height;
}
