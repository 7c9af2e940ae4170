using Wellavik.UI.Eingabe;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Nachrichten, die einander zwei Programme senden, die per Ziehen Text oder eine Datei
/// austauschen (XDND).
/// <para>
/// Der Verkehr verläuft über das Fenster, das den Zeiger gerade trägt: das ziehende Programm
/// meldet sich an und färbt das Fenster darunter; dessen Bearb. holt anhand der beigelegten
/// Möglichkeiten die erste, die es selbst kennt, und erfragt die Daten über die Auswahl
/// (<c>XConvertSelection</c>); das andere Fenster liefert sie, und ein Zustellung-fertig rundet den
/// Austausch ab.
/// </para>
/// <para>
/// Die <em>Aufbereitung</em> der Nachrichten steht hier beisammen; was die Vorrichtung zwischen der
/// Auswahl, dem Austausch der Daten und dem Loslassen des Zeigers tut, lebt in
/// <see cref="LinuxDragQuelle"/> und <see cref="LinuxXdnd"/>.
/// </para>
/// <para>
/// <see href="https://www.freedesktop.org/wiki/Specifications/XDND/"/>
/// </para>
/// </summary>
internal static class Xdnd
{
    /// <summary>Die Fassung, mit der der Austausch geführt wird.</summary>
    public const int Fassung = 5;

    /// <summary>Die älteste, mit der er noch geführt wird.</summary>
    public const int AeltesteFassung = 3;

    /// <summary>Höchstens so viele Typen melden einander die Programme.</summary>
    public const int MaxTypen = 256;

    /// <summary>Die Atome, die der Austausch benutzt.</summary>
    public readonly record struct Atome(nuint Aware, nuint Enter, nuint Position, nuint Status,
        nuint Leave, nuint Drop, nuint Finished, nuint Selection, nuint TypeList,
        nuint Kopieren, nuint Verschieben, nuint Verweisen, nuint Fragen);

    // ---------------------------------------------------------------- Lesen
    //
    // Je Nachricht die Längen und Zahlen in den Worten, die X mitliefert.

    public static (nuint Quelle, int Fassung, bool MehrereTypen, nuint[] Typen) LiesEnter(
        nint l0, nint l1, nint l2, nint l3, nint l4)
        => ((nuint)l0, (int)((ulong)(nint)l1 >> 24) & 0xFF, ((nuint)l1 & 1) != 0,
            new[]
            {
                (nuint)l2,
                (nuint)l3,
                (nuint)l4,
            }.Where(t => t != 0).ToArray());

    /// <summary>
    /// Data word 2 packs the root-window pointer position as x in the high 16 bits and y in the low
    /// 16 bits; 0x012C00C8 reads as x 300, y 200.
    /// </summary>
    public static (nuint Quelle, int X, int Y, nuint Zeit, nuint Aktion) LiesPosition(
        nint l0, nint l2, nint l3, nint l4)
        => ((nuint)l0, (int)(((ulong)(nint)l2 >> 16) & 0xFFFF), (int)((nint)l2 & 0xFFFF), (nuint)l3, (nuint)l4);

    // ---------------------------------------------------------------- Senden

    /// <summary>Die Antwort: ob das Fenster darunter den Inhalt annimmt, wie es die Aktion deutet, und mit welchem Rechteck.</summary>
    public static (nint A, nint B, nint C, nint D, nint E) Status(nuint ziel, bool annehmen, nuint aktion)
        => ((nint)ziel, (annehmen ? 1 : 0) | 2, 0, 0, annehmen ? (nint)aktion : 0);

    /// <summary>
    /// On refusal the action word is sent as 0.
    /// </summary>
    public static (nint A, nint B, nint C) Fertig(nuint ziel, bool angenommen, nuint aktion)
        => ((nint)ziel, angenommen ? 1 : 0, angenommen ? (nint)aktion : 0);

    // Die Möglichkeiten in die Worte, von vorn nach hinten.
    public static (nint A, nint B, nint C, nint D, nint E) Enter(nuint quelle, IReadOnlyList<nuint> typen)
    {
        // Missing slots are sent as 0, which LiesEnter filters out again; types past the third are
        // never put into the message.
        nint Typ(int i) => i < typen.Count ? (nint)typen[i] : 0;

        // The high byte of word 1 carries the protocol version; bit 0 says the source offers more
        // than three types, which the receiver must then read from the type-list property instead
        // of words 2 to 4.
        nint mehrere = ((nint)Fassung << 24) | (typen.Count > 3 ? 1 : 0);

        return ((nint)quelle, mehrere, Typ(0), Typ(1), Typ(2));
    }

    /// <summary>
    /// Packs x and y as LiesPosition unpacks them. Each is cut to 16 bits, so a negative x of -1 is
    /// sent as 0xFFFF, and the cast through uint keeps the word from turning negative on 64-bit.
    /// </summary>
    public static (nint A, nint B, nint C, nint D, nint E) Position(
        nuint quelle, int x, int y, nuint zeit, nuint aktion)
        => ((nint)quelle, 0, (nint)(uint)(((x & 0xFFFF) << 16) | (y & 0xFFFF)), (nint)zeit, (nint)aktion);

    // -------------------------------------------------------- Bearbeiten

    public static (nuint Ziel, bool AngenommenImAugenblick, nuint Aktion) LiesStatus(
        nint l0, nint l1, nint l4)
        => ((nuint)l0, ((nuint)l1 & 1) != 0, (nuint)l4);

    /// <summary>
    /// Only version 5 puts the accepted flag and action into the finished message; older peers are
    /// read as having accepted with no action.
    /// </summary>
    public static (nuint Quelle, bool Angenommen, nuint Aktion) LiesFertig(
        nint l0, nint l1, nint l2, int fassung)
        => fassung >= 5
            ? ((nuint)l0, ((nuint)l1 & 1) != 0, (nuint)l2)
            : ((nuint)l0, true, 0);

    /// <summary>
    /// Any action outside the four known atoms, including 0, yields no effect.
    /// </summary>
    public static DragDropEffects Wirkung(in Atome a, nuint aktion)
        => aktion switch
        {
            var x when x == a.Kopieren || x == a.Fragen => DragDropEffects.Copy,
            var x when x == a.Verschieben => DragDropEffects.Move,
            var x when x == a.Verweisen => DragDropEffects.Link,
            _ => DragDropEffects.None,
        };

    /// <summary>
    /// Move wins over copy and copy over link when several effects are set; no effect gives 0, the
    /// empty action.
    /// </summary>
    public static nuint Aktion(in Atome a, DragDropEffects wirkung)
        => ((wirkung & DragDropEffects.Move) != 0) ? a.Verschieben
            : ((wirkung & DragDropEffects.Copy) != 0) ? a.Kopieren
            : ((wirkung & DragDropEffects.Link) != 0) ? a.Verweisen
            : 0;

    /// <summary>
    /// Die Wirkung der vorgeschlagenen Aktion, stets zusammen mit dem Kopieren.
    /// </summary>
    public static DragDropEffects Erlaubt(in Atome a, nuint vorgeschlagen)
        => Wirkung(in a, vorgeschlagen) | DragDropEffects.Copy;
}
