namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Tastenwiederholung auf Seiten des Programms: Wayland meldet nur Rate und Verzögerung
/// (<c>wl_keyboard.repeat_info</c>), wiederholen muss der Client selbst — immer die zuletzt gedrückte Taste.
/// </summary>
internal sealed class Tastenwiederholung
{
    /// <summary>Bis zur ersten Meldung 25 Wiederholungen je Sekunde nach 600 ms.</summary>
    private int _abstandMs = 40, _verzoegerungMs = 600;
    private bool _aus;
    private uint _taste;

    /// <summary>Wann die nächste Wiederholung fällig ist (ms); <see cref="long.MaxValue"/>, wenn keine läuft.</summary>
    public long Faellig { get; private set; } = long.MaxValue;

    /// <summary>Übernimmt Rate (je Sekunde, 0 = aus) und Verzögerung.</summary>
    public void Setze(int rate, int verzoegerungMs)
    {
        _aus = rate <= 0;
        if (_aus) Stoppe();
        else _abstandMs = Math.Max(1, 1000 / rate);
        _verzoegerungMs = verzoegerungMs;
    }

    /// <summary>Eine Taste ist gedrückt: sie wiederholt sich ab <paramref name="jetzt"/> plus Verzögerung.</summary>
    public void Beginne(uint evdev, long jetzt)
    {
        if (_aus) return;
        _taste = evdev;
        Faellig = jetzt + _verzoegerungMs;
    }

    /// <summary>Eine Taste ist losgelassen; die Wiederholung endet nur, wenn es die wiederholte ist.</summary>
    public void Ende(uint evdev)
    {
        if (evdev == _taste) Stoppe();
    }

    /// <summary>Beendet jede Wiederholung.</summary>
    public void Stoppe() => Faellig = long.MaxValue;

    /// <summary>Gibt die wiederholte Taste, wenn eine Wiederholung fällig ist, und rückt um einen Abstand vor.</summary>
    public bool Nimm(long jetzt, ref uint code)
    {
        if (jetzt < Faellig) return false;
        code = _taste;
        Faellig += _abstandMs;
        return true;
    }
}
