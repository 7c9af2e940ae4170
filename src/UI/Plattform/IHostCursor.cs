using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster mit eigenem Mauszeiger.</summary>
public interface IHostCursor
{
    /// <summary>Setzt den Zeiger über dem Fenster.</summary>
    void SetzeCursor(Cursor cursor);
}
