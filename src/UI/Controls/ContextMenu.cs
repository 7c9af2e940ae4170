namespace Wellavik.UI.Controls;

/// <summary>Ein Kontextmenü: eine Liste von Einträgen.</summary>
public class ContextMenu
{
    /// <summary>Die Einträge von oben nach unten.</summary>
    public List<MenuItem> Items { get; } = [];
}

/// <summary>Ein Menüeintrag: Text, Zustand, Untereinträge und ein Klick.</summary>
public class MenuItem
{
    /// <summary>Der Text.</summary>
    public string Header { get; set; } = "";

    /// <summary>Ob der Eintrag wählbar ist.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Ob der Eintrag ein Häkchen trägt, das ein Klick umschaltet.</summary>
    public bool IsCheckable { get; set; }

    /// <summary>Ob das Häkchen gesetzt ist.</summary>
    public bool IsChecked { get; set; }

    /// <summary>Die Untereinträge.</summary>
    public List<MenuItem> Items { get; } = [];

    /// <summary>Der Eintrag wurde gewählt.</summary>
    public event EventHandler? Click;

    /// <summary>Meldet die Wahl des Eintrags: schaltet das Häkchen um und löst <see cref="Click"/> aus.</summary>
    public void MeldeKlick()
    {
        if (IsCheckable)
        {
            IsChecked = !IsChecked;
        }

        Click?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Ein Trennstrich zwischen Menüeinträgen.</summary>
public class Separator : MenuItem;
