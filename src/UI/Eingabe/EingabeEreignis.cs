using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Ein Eingabeereignis eines Fensters; <see cref="Art"/> sagt, welche der übrigen Angaben es trägt.</summary>
public class EingabeEreignis
{
    private EingabeEreignis(EingabeArt art, ModifierKeys mod, long zeit) => (Art, Modifikatoren, Zeit) = (art, mod, zeit);

    /// <summary>Die Art.</summary>
    public EingabeArt Art { get; }

    /// <summary>Die gehaltenen Stellungstasten.</summary>
    public ModifierKeys Modifikatoren { get; }

    /// <summary>Der Zeitpunkt in Millisekunden.</summary>
    public long Zeit { get; }

    /// <summary>Die Taste (<see cref="EingabeArt.Taste"/>).</summary>
    public Key Key { get; private init; }

    /// <summary>Gedrückt oder losgelassen (<see cref="EingabeArt.Taste"/>).</summary>
    public bool Gedrueckt { get; private init; }

    /// <summary>Eine Wiederholung der gehaltenen Taste (<see cref="EingabeArt.Taste"/>).</summary>
    public bool Wiederholt { get; private init; }

    /// <summary>Die Kennung des Zeigers: 1 die Maus, ab 100 ein Finger.</summary>
    public uint ZeigerId { get; private init; }

    /// <summary>Die Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; private init; }

    /// <summary>Die Lage im Fenster in Einheiten (Zeiger, Rad, Ablage).</summary>
    public Point Lage { get; private init; }

    /// <summary>Die nach dem Ereignis gehaltenen Knöpfe.</summary>
    public ZeigerTasten Gehalten { get; private init; }

    /// <summary>Der Knopf, der gedrückt oder losgelassen wurde.</summary>
    public ZeigerTasten Knopf { get; private init; }

    /// <summary>Der Druck, 0 bis 1.</summary>
    public float Druck { get; private init; }

    /// <summary>Die Raddrehung in Rasten, waagrecht und senkrecht (positiv = nach oben).</summary>
    public double DeltaX { get; private init; }

    /// <inheritdoc cref="DeltaX"/>
    public double DeltaY { get; private init; }

    /// <summary>Die gezogenen Daten (nur beim ersten Ablageereignis eines Ziehens und beim Ablegen).</summary>
    public DataObject? Daten { get; private init; }

    /// <summary>Die Wirkungen, die die Quelle erlaubt.</summary>
    public DragDropEffects Erlaubt { get; private init; }

    /// <summary>Der Text (<see cref="EingabeArt.Text"/>, <see cref="EingabeArt.Komposition"/>).</summary>
    public string? Text { get; private init; }

    /// <summary>Die Einfügemarke im vorläufigen Text in UTF-16-Einheiten; −1 = keine.</summary>
    public int Marke { get; private init; } = -1;

    /// <summary>Eine Taste.</summary>
    public static EingabeEreignis Taste(bool gedrueckt, Key taste, ModifierKeys mod, bool wiederholt, long zeit) =>
        new(EingabeArt.Taste, mod, zeit) { Gedrueckt = gedrueckt, Key = taste, Wiederholt = wiederholt };

    /// <summary>Eine Raddrehung.</summary>
    public static EingabeEreignis Rad(uint zeigerId, Point lage, double dx, double dy, ModifierKeys mod, long zeit) =>
        new(EingabeArt.Rad, mod, zeit) { ZeigerId = zeigerId, Lage = lage, DeltaX = dx, DeltaY = dy };

    /// <summary>Ein Zeigerereignis.</summary>
    public static EingabeEreignis Zeiger(EingabeArt art, uint zeigerId, ZeigerArt zeigerArt, Point lage,
        ZeigerTasten gehalten, ZeigerTasten taste, ModifierKeys mod, long zeit, float druck) =>
        new(art, mod, zeit) { ZeigerId = zeigerId, ZeigerArt = zeigerArt, Lage = lage, Gehalten = gehalten, Knopf = taste, Druck = druck };

    /// <summary>Ein Ablageereignis.</summary>
    public static EingabeEreignis Ablage(EingabeArt art, Point lage, DataObject? daten, DragDropEffects erlaubt,
        ModifierKeys mod, long zeit) =>
        new(art, mod, zeit) { Lage = lage, Daten = daten, Erlaubt = erlaubt };

    /// <summary>Eingegebener Text.</summary>
    public static EingabeEreignis Eingetippt(string text, ModifierKeys mod, long zeit) =>
        new(EingabeArt.Text, mod, zeit) { Text = text };

    /// <summary>Der vorläufige Text einer Komposition; leer, wenn sie verworfen wurde.</summary>
    public static EingabeEreignis Komposition(string text, int cursor, long zeit) =>
        new(EingabeArt.Komposition, ModifierKeys.Keine, zeit) { Text = text, Marke = cursor };
}
