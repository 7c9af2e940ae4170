namespace Wellavik.UI.Eingabe;

/// <summary>Eine Taste, unabhängig von der Belegung; die Bereiche A–Z, Ziffern, Ziffernblock und F-Tasten sind fortlaufend.</summary>
public enum Key
{
    /// <summary>Keine oder eine unbekannte Taste.</summary>
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Nummer0, Nummer1, Nummer2, Nummer3, Nummer4, Nummer5, Nummer6, Nummer7, Nummer8, Nummer9,
    Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    Leertaste, Zurueck, Tab, Eingabe, Pause, Rollen, Druck, Escape,
    Pos1, LinksPfeil, ObenPfeil, RechtsPfeil, UntenPfeil, BildHoch, BildRunter, Ende, Einfuegen, Entf, Kontextmenue,
    NumFeststelltaste, NumStern, NumPlus, NumTrenner, NumMinus, NumPunkt, NumSchraeg,
    ShiftLinks, ShiftRechts, StrgLinks, StrgRechts, Feststelltaste, AltLinks, AltGr, LogoLinks, LogoRechts,
    Minus, Gleich, Eckig_links, Eckig_rechts, Semikolon, Hochkomma, Akzent, Backslash, Komma, Punkt, Slash, Oem102,
}
