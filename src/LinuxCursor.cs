using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
namespace Wellavik.UI.Hosts.Linux;
/// <summary>Rechnet die theme-unabhängigen Cursor-Bausteine um: die Namenspaare (GNOME voran) und die X11-<i>cursorfont</i>-Glyphe, plus die Bild→Puffer-Übertragung.</summary>
internal static class LinuxCursor
{
    /// <summary>Plattform-Art → geordnete Namenspaare; GNOME-Name vor KDE-Name, weil ein GTK-Theme dieselbe Form anders benennt als ein Qt-Theme.</summary>
    public static string[] Namen(CursorArt art) => (uint)art < (uint)AlleNamen.Length ? AlleNamen[(int)art] : AlleNamen[0];
    /// <summary>Plattform-Art → X-<i>cursorfont</i>-Glyphe; <c>-1</c> für <see cref="CursorArt.Verborgen"/> (kein Laden, der Puffer bleibt leer).</summary>
    public static int Glyphe(CursorArt art) => art switch
    {
        CursorArt.Pfeil => XcSonst, CursorArt.Text => XcText, CursorArt.Zeiger => XcHand, CursorArt.Warten => XcUhr,
        CursorArt.Fortschritt => XcUhr, CursorArt.Fadenkreuz => XcKreuz, CursorArt.Hilfe => XcFrage, CursorArt.NichtErlaubt => XcVerboten,
        CursorArt.Gehen => XcBewegen, CursorArt.NordSued => XcPfeilHoch, CursorArt.OstWest => XcPfeilLinks,
        CursorArt.NordostSuedwest => XcDiagonaleOstwest, CursorArt.NordwestSuedost => XcDiagonaleNordwest,
        CursorArt.Verborgen => -1, _ => XcSonst,
    };
    /// <summary>Kopiert die Pixel des Bildes in den Lade-Puffer; ist der Puffer zu klein, bleibt er unberührt.</summary>
    public static void Kopiere(BitmapSource bild, Span<uint> ziel)
    {
        // Pixels are copied as-is, one uint per pixel; nothing is converted or scaled here.
        var pixel = bild.Pixels;
        // A buffer shorter than the image is left untouched rather than partly filled; a longer
        // one keeps its tail beyond the image.
        if (ziel.Length < pixel.Length) return;
        pixel.CopyTo(ziel);
    }
    /// <summary><c>left_ptr</c></summary>
    private const int XcSonst = 68;
    /// <summary><c>xterm</c></summary>
    private const int XcText = 152;
    /// <summary><c>hand2</c></summary>
    private const int XcHand = 60;
    /// <summary><c>watch</c></summary>
    private const int XcUhr = 150;
    /// <summary><c>crosshair</c></summary>
    private const int XcKreuz = 34;
    /// <summary><c>question_arrow</c></summary>
    private const int XcFrage = 92;
    /// <summary><c>X_cursor</c></summary>
    private const int XcVerboten = 0;
    /// <summary><c>fleur</c></summary>
    private const int XcBewegen = 52;
    /// <summary><c>sb_v_double_arrow</c></summary>
    private const int XcPfeilHoch = 116;
    /// <summary><c>sb_h_double_arrow</c></summary>
    private const int XcPfeilLinks = 108;
    /// <summary><c>bottom_left_corner</c></summary>
    private const int XcDiagonaleOstwest = 12;
    /// <summary><c>bottom_right_corner</c></summary>
    private const int XcDiagonaleNordwest = 14;
    /// <summary>Die <see cref="CursorArt"/>-Werte sind verifiziert fortlaufend von 0 bis 13; Absichern gegen spätere Umordnung.</summary>
    private static readonly string[][] AlleNamen =
    [
        ["default", "left_ptr"], ["text", "xterm"], ["pointer", "hand2"], ["wait", "watch"],
        ["progress", "left_ptr_watch"], ["crosshair", "cross"], ["help", "question_arrow"], ["not-allowed", "crossed_circle"],
        ["move", "fleur"], ["ns-resize", "sb_v_double_arrow"], ["ew-resize", "sb_h_double_arrow"],
        ["nesw-resize", "fd_double_arrow"], ["nwse-resize", "bd_double_arrow"], [],
    ];
}
