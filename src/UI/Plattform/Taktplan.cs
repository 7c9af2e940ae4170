using System;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Die Wartefristen der Nachrichtenschleife und der Abstand der Bildtakte.</summary>
public static class Taktplan
{
    /// <summary>Der Abstand zweier Bildtakte in Millisekunden (gut 60 Bilder je Sekunde).</summary>
    private const int Abstand = 16;

    /// <summary>Die kürzere zweier Wartefristen in Millisekunden; <c>-1</c> (ohne Frist) nur, wenn beide ohne sind.</summary>
    public static int Kuerzeste(int a, int b) => a < 0 ? b : b < 0 ? a : Math.Min(a, b);

    /// <summary>
    /// Die Millisekunden bis zum nächsten Bildtakt nach dem bei <paramref name="letzterTakt"/>; <c>0</c> = fällig,
    /// nie negativ. <see cref="long.MinValue"/> (noch kein Takt) ist sofort fällig.
    /// </summary>
    public static int Wartezeit(long jetzt, long letzterTakt) =>
        (int)Int128.Clamp((Int128)letzterTakt + Abstand - jetzt, 0, int.MaxValue);
}
