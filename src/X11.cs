using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Der zweite Teil der Xlib-Bindung: Anzeige, Atome, Gebietsschema, Titel und die Konstanten der Fenster.</summary>
internal static partial class X11
{
    /// <summary>Eingebaute Atome (Xatom.h).</summary>
    public const nuint XaAtom = 4;
    public const nuint XaCardinal = 6;

    public const int ZPixmap = XK.ZPixmap;
    public const int PropModeReplace = XK.PropModeReplace;

    /// <summary>Ereignisarten (X.h), wie in <see cref="XK"/>.</summary>
    public const int DestroyNotify = 17;
    public const int SelectionRequest = XK.SelectionRequest;
    public const int SelectionNotify = XK.SelectionNotify;
    public const int ClientMessage = XK.ClientMessage;

    /// <summary>Ereignismasken (X.h), mit denen Nachrichten an die Wurzel den Verwalter erreichen.</summary>
    public const nint SubstructureNotifyMask = XK.SubstructureNotifyMask;
    public const nint SubstructureRedirectMask = XK.SubstructureRedirectMask;

    /// <summary>Öffnet die Anzeige; <see langword="null"/> nimmt <c>$DISPLAY</c>, 0 heißt: nicht erreichbar.</summary>
    [LibraryImport(Bibliothek, EntryPoint = "XOpenDisplay", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint OpenDisplay(string? name);

    /// <summary>Das Atom zum Namen; mit <paramref name="nurVorhandene"/> ungleich 0 wird keines angelegt (dann 0).</summary>
    [LibraryImport(Bibliothek, EntryPoint = "XInternAtom", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nuint InternAtom(nint display, string name, int nurVorhandene);

    /// <summary>Setzt die Modifikatoren der Eingabemethode (<c>XMODIFIERS</c>); 0, wenn Xlib sie ablehnt.</summary>
    [LibraryImport(Bibliothek, EntryPoint = "XSetLocaleModifiers", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint SetLocaleModifiers(string modifikatoren);

    /// <summary><c>setlocale</c> der libc; Kategorie 0 ist <c>LC_CTYPE</c>, ein leerer Name nimmt die Umgebung.</summary>
    [LibraryImport("libc", EntryPoint = "setlocale", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint SetLocale(int kategorie, string gebietsschema);

    /// <summary>Setzt <c>WM_NAME</c> für ältere Verwalter.</summary>
    /// <param name="name">Latin-1, mit abschließender Null.</param>
    [LibraryImport(Bibliothek, EntryPoint = "XStoreName")]
    public static partial int StoreName(nint display, nuint fenster, byte[] name);
}
