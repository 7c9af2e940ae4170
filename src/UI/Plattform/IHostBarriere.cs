using Wellavik.UI.Hosts.Barriere;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster, das seinen Barrierebaum den Hilfsprogrammen zeigt.</summary>
public interface IHostBarriere
{
    /// <summary>Gibt dem Fenster seinen Barrierebaum; <c>null</c> nimmt ihn zurück.</summary>
    void SetzeBarriere(Barrierebaum? baum);
}
