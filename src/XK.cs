/*
 * Holds numeric constants from the X11 headers used with Xlib. Event type codes are compared
 * against the first field of received events, and single-bit event masks choose which events a
 * window gets. The rest are built-in atom numbers, an image format, a property mode and
 * input-method style flags.
 */
namespace Wellavik.UI.Hosts.Linux;

/// <summary>Konstanten aus <c>X.h</c> und <c>Xlib.h</c>.</summary>
internal static class XK
{
    // Ereignisarten (X.h).
    public const int KeyPress = 2;
    public const int KeyRelease = 3;
    public const int ButtonPress = 4;
    public const int ButtonRelease = 5;
    public const int MotionNotify = 6;
    public const int EnterNotify = 7;
    public const int LeaveNotify = 8;
    public const int FocusIn = 9;
    public const int FocusOut = 10;
    public const int Expose = 12;
    public const int UnmapNotify = 18;
    public const int MapNotify = 19;
    public const int ConfigureNotify = 22;
    public const int PropertyNotify = 28;
    public const int SelectionClear = 29;
    public const int SelectionRequest = 30;
    public const int SelectionNotify = 31;
    public const int ClientMessage = 33;

    // Ereignismasken (X.h).
    public const nint KeyPressMask = 1 << 0;
    public const nint KeyReleaseMask = 1 << 1;
    public const nint ButtonPressMask = 1 << 2;
    public const nint ButtonReleaseMask = 1 << 3;
    public const nint EnterWindowMask = 1 << 4;
    public const nint LeaveWindowMask = 1 << 5;
    public const nint PointerMotionMask = 1 << 6;
    /// <summary>
    /// Each mask is a single bit, so masks combine with |; for example, KeyPressMask | ExposureMask
    /// gives 1 + 32768 = 32769. They are nint because Xlib takes the mask as a C long.
    /// </summary>
    public const nint ExposureMask = 1 << 15;
    public const nint StructureNotifyMask = 1 << 17;
    public const nint SubstructureNotifyMask = 1 << 19;
    public const nint SubstructureRedirectMask = 1 << 20;
    public const nint FocusChangeMask = 1 << 21;
    public const nint PropertyChangeMask = 1 << 22;

    // Eingebaute Atome.
    public const nuint AtomAtom = 4;
    public const nuint AtomCardinal = 6;
    public const nuint AtomNone = 0;
    /// <summary>
    /// As an atom, zero means none, but as the requested type of a property read it accepts any
    /// type.
    /// </summary>
    public const nuint AnyPropertyType = 0;

    public const int ZPixmap = 2;

    // Eigenschaftsmodus (X.h).
    public const int PropModeReplace = 0;

    // X Input Method (X11/Xlib.h).
    public const nint XimPreeditNothing = 1 << 3;
    /// <summary>
    /// Combined with XimPreeditNothing as 8 | 1024 = 1032, this flag asks the input method for a
    /// style with no preedit or status area.
    /// </summary>
    public const nint XimStatusNothing = 1 << 10;
}
