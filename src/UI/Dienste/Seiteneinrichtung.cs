using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Einrichtung einer Seite: das Format und ob es quer liegt.</summary>
public class Seiteneinrichtung(Seitenformat format, bool quer = false)
{
    /// <summary>Das Papierformat.</summary>
    public Seitenformat Format { get; } = format;

    /// <summary>Ob das Papier quer liegt.</summary>
    public bool Quer { get; } = quer;

    /// <summary>Das Papier hochkant in Pixeln zu 96 je Zoll.</summary>
    public Size Seite => new(Format.BreiteMm * 96 / 25.4, Format.HoeheMm * 96 / 25.4);
}
