namespace Wellavik.UI.Dienste;

/// <summary>Der Dienst, der Symbole in der Taskleiste zeigt.</summary>
public interface ITaskleistendienst
{
    /// <summary>Ob eine Taskleiste die Symbole aufnimmt.</summary>
    bool KannSymbole { get; }

    /// <summary>Zeigt das Symbol, oder übernimmt seine Änderungen.</summary>
    void Zeige(TrayIcon symbol);

    /// <summary>Nimmt das Symbol weg.</summary>
    void Entferne(TrayIcon symbol);
}
