using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>
/// Macht aus Übernahme, vorläufigem Text und Abbruch einer Eingabemethode Text- und Kompositionsereignisse.
/// Steuerzeichen (etwa der Text von Escape, Eingabe oder Rücktaste) werden nicht als Text gegeben.
/// </summary>
public sealed class Kompositionsfolge(Action<EingabeEreignis> gib)
{
    /// <summary>Ob ein vorläufiger Text offen ist.</summary>
    public bool Aktiv { get; private set; }

    /// <summary>Gibt eingegebenen Text; er beendet eine offene Komposition.</summary>
    public void Uebernimm(string text, long zeit, ModifierKeys mod)
    {
        text = string.Concat(text.Where(z => !char.IsControl(z)));
        if (text.Length == 0) return;
        Aktiv = false;
        gib(EingabeEreignis.Eingetippt(text, mod, zeit));
    }

    /// <summary>Gibt den vorläufigen Text; leerer Text verwirft die Komposition.</summary>
    /// <param name="cursorUtf16">Die Einfügemarke in UTF-16-Einheiten; −1 = keine.</param>
    public void Vorlaeufig(string text, int cursorUtf16, long zeit)
    {
        if (text.Length == 0) { Breche(zeit); return; }
        Aktiv = true;
        gib(EingabeEreignis.Komposition(text, cursorUtf16, zeit));
    }

    /// <summary>Verwirft eine offene Komposition.</summary>
    public void Breche(long zeit)
    {
        if (!Aktiv) return;
        Aktiv = false;
        gib(EingabeEreignis.Komposition("", -1, zeit));
    }
}
