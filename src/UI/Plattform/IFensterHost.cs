namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Host, der Fenster erzeugt.</summary>
public interface IFensterHost
{
    /// <summary>Erzeugt ein Fenster; sichtbar wird es mit <see cref="IHostWindow.Zeige"/>.</summary>
    IHostWindow ErzeugeFenster(FensterOptionen optionen);
}
