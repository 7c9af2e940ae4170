namespace Wellavik.UI.Automation;

/// <summary>Wie dringlich Änderungen eines Bereichs angesagt werden.</summary>
public enum AutomationLiveSetting
{
    /// <summary>Gar nicht.</summary>
    Aus,
    /// <summary>Sofort, unterbrechend.</summary>
    Ankündigend,
}
