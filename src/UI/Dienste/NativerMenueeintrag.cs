using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Eintrag im Plan eines Menüs, wie ihn ein natives Menü zeigt: der Stand beim Planen und die Wahl.</summary>
public class NativerMenueeintrag
{
    private readonly MenuItem _eintrag;

    internal NativerMenueeintrag(int id, MenuItem eintrag, IReadOnlyList<NativerMenueeintrag> unter)
    {
        _eintrag = eintrag;
        Id = id;
        Text = eintrag.Header;
        IstTrenner = eintrag is Separator;
        IsEnabled = eintrag.IsEnabled;
        IsCheckable = eintrag.IsCheckable;
        IsChecked = eintrag.IsChecked;
        Unter = unter;
    }

    /// <summary>Die Nummer im Plan, nie 0.</summary>
    public int Id { get; }

    /// <summary>Der Text.</summary>
    public string Text { get; }

    /// <summary>Ob der Eintrag ein Trennstrich ist.</summary>
    public bool IstTrenner { get; }

    /// <summary>Ob der Eintrag wählbar ist.</summary>
    public bool IsEnabled { get; }

    /// <summary>Ob der Eintrag ein Häkchen trägt.</summary>
    public bool IsCheckable { get; }

    /// <summary>Ob das Häkchen gesetzt ist.</summary>
    public bool IsChecked { get; }

    /// <summary>Die Untereinträge.</summary>
    public IReadOnlyList<NativerMenueeintrag> Unter { get; }

    /// <summary>Wählt den Eintrag, sofern er wählbar ist.</summary>
    public void Waehle()
    {
        if (_eintrag.IsEnabled)
        {
            _eintrag.MeldeKlick();
        }
    }
}
