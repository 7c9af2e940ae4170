namespace Wellavik.UI.Dienste;

/// <summary>Ein gewählter Ordner.</summary>
public abstract class Ordner
{
    /// <summary>Der Name ohne übergeordnete Ordner.</summary>
    public abstract string Name { get; }

    /// <summary>Der volle Pfad.</summary>
    public abstract string Pfad { get; }
}
