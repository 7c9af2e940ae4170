namespace Wellavik.UI.Eingabe;

/// <summary>Die Standardzeiger.</summary>
public static class Cursors
{
    /// <summary>Der Pfeil.</summary>
    public static Cursor Arrow { get; } = new(CursorArt.Pfeil);
}
