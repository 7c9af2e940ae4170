namespace Wellavik.UI.Automation;

/// <summary>Der Klappzustand eines Elements.</summary>
public enum ExpandCollapseState
{
    /// <summary>Zugeklappt.</summary>
    Zugeklappt,
    /// <summary>Aufgeklappt.</summary>
    Ausgeklappt,
    /// <summary>Hat nichts zum Aufklappen.</summary>
    Blatt,
}
