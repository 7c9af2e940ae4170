namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Die Zwischenablage für Text.</summary>
public interface IZwischenablage
{
    /// <summary>Der Text der Zwischenablage, oder <c>null</c>.</summary>
    string? LeseText();

    /// <summary>Legt den Text in die Zwischenablage; <c>false</c>, wenn das nicht ging.</summary>
    bool SchreibeText(ReadOnlySpan<char> text);
}
