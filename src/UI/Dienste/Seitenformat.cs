namespace Wellavik.UI.Dienste;

/// <summary>Ein Papierformat hochkant in Millimetern, etwa <c>new("A4", 210, 297)</c>.</summary>
public class Seitenformat(string name, double breiteMm, double hoeheMm)
{
    /// <summary>Der Name: „A3“, „A4“, „A5“, „Letter“, „Legal“ oder ein eigener.</summary>
    public string Name { get; } = name;

    /// <summary>Die Breite in Millimetern.</summary>
    public double BreiteMm { get; } = breiteMm;

    /// <summary>Die Höhe in Millimetern.</summary>
    public double HoeheMm { get; } = hoeheMm;
}
