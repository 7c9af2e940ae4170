using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Symbol in der Taskleiste mit Bild, Tooltip und Menü; sichtbar, solange <see cref="IsVisible"/> gilt.</summary>
public class TrayIcon : IDisposable
{
    /// <summary>Der Dienst, der die Symbole zeigt; der Host setzt ihn.</summary>
    public static ITaskleistendienst? Dienst { get; set; }

    /// <summary>Das Bild.</summary>
    public BitmapSource? Icon { get; set { field = value; Aktualisiere(); } }

    /// <summary>Der Tooltip, zugleich der Titel.</summary>
    public string ToolTipText { get; set { field = value ?? ""; Aktualisiere(); } } = "";

    /// <summary>Das Menü.</summary>
    public ContextMenu? Menu { get; set { field = value; Aktualisiere(); } }

    /// <summary>Ob das Symbol gezeigt wird.</summary>
    public bool IsVisible
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            if (value)
            {
                Dienst?.Zeige(this);
            }
            else
            {
                Dienst?.Entferne(this);
            }
        }
    }

    /// <summary>Das Symbol wurde angeklickt.</summary>
    public event EventHandler? Click;

    /// <summary>Meldet einen Klick auf das Symbol.</summary>
    public void MeldeKlick() => Click?.Invoke(this, EventArgs.Empty);

    /// <summary>Nimmt das Symbol weg.</summary>
    public void Dispose() => IsVisible = false;

    private void Aktualisiere()
    {
        if (IsVisible)
        {
            Dienst?.Zeige(this);
        }
    }
}
