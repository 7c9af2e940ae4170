namespace Wellavik.UI.Eingabe;

/// <summary>Die Wirkungen einer Ablage.</summary>
[Flags]
public enum DragDropEffects
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}
