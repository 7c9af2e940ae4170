using System;
using System.Collections.Generic;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Wahl des Weges (Wayland oder X11) und das Herstellen der Verbindung.
///
/// Wayland mit Rahmen schlägt X11; eine Einstellung kann den Weg vorgeben, sofern er erreichbar ist.
/// </summary>
internal static class LinuxWahl
{
    /// <summary>
    /// Der Weg für eine Einstellung, die ihn nennt, und sonst nach Erreichbarkeit: Wayland mit Rahmen,
    /// danach X11, zuletzt Wayland ohne Rahmen.
    /// </summary>
    public static LinuxWeg WaehleWeg(string? uebersteuerung, bool wayland, bool waylandMitRahmen, bool x11)
    {
        // An override names a path only if it is reachable; an unreachable override falls through
        // to the automatic order below.
        if (string.Equals(uebersteuerung, "x11", StringComparison.OrdinalIgnoreCase) && x11) return LinuxWeg.X11;
        if (string.Equals(uebersteuerung, "wayland", StringComparison.OrdinalIgnoreCase) && wayland) return LinuxWeg.Wayland;
        // Wayland with decorations wins over X11 even when both are reachable.
        if (wayland && waylandMitRahmen) return LinuxWeg.Wayland;
        if (x11) return LinuxWeg.X11;
        // Wayland without decorations is the last resort, chosen only when X11 is absent.
        return !wayland ? LinuxWeg.Keiner : LinuxWeg.Wayland;
    }

    /// <summary>
    /// Verbindet die Wege der Reihe nach und behält genau die Verbindung des gewählten Weges; die andere
    /// wird freigegeben. Ist kein Weg erreichbar, wird mit den gesammelten Gründen geworfen.
    /// </summary>
    public static (W? Wayland, X? X11, LinuxWeg Weg) Verbinde<W, X>(string? uebersteuerung, bool waylandMoeglich,
        bool x11Moeglich, Func<W> ladeWayland, Func<X> ladeX11, Func<W, bool> hatRahmen)
        where W : class, IDisposable
        where X : class, IDisposable
    {
        ArgumentNullException.ThrowIfNull(ladeWayland);
        ArgumentNullException.ThrowIfNull(ladeX11);
        ArgumentNullException.ThrowIfNull(hatRahmen);
        var gruende = new List<string>();
        // An x11 override only counts when DISPLAY is set, so Wayland is then not even tried.
        var x11Gefordert = string.Equals(uebersteuerung, "x11", StringComparison.OrdinalIgnoreCase) && x11Moeglich;
        var waylandGefordert = string.Equals(uebersteuerung, "wayland", StringComparison.OrdinalIgnoreCase);
        // Wayland is tried first because whether X11 is needed depends on its decorations.
        W? wayland = waylandMoeglich && !x11Gefordert ? Versuche(ladeWayland, "Wayland", gruende) : null;
        // X11 is loaded only as a fallback: when Wayland failed, or lacks decorations and was not
        // explicitly requested.
        X? x11 = x11Moeglich && (wayland == null || !hatRahmen(wayland) && !waylandGefordert)
            ? Versuche(ladeX11, "X11", gruende) : null;
        // The choice runs again on the connections actually obtained, so a failed load counts as
        // unreachable.
        var weg = WaehleWeg(uebersteuerung, wayland != null, wayland != null && hatRahmen(wayland), x11 != null);
        // Exactly one connection survives; the unused one is disposed here so its socket is not
        // left open.
        if (weg != LinuxWeg.Wayland) { wayland?.Dispose(); wayland = null; }
        if (weg != LinuxWeg.X11) { x11?.Dispose(); x11 = null; }
        // The collected load errors are appended so the message shows why each path failed.
        if (weg == LinuxWeg.Keiner)
            throw new InvalidOperationException("Weder Wayland noch X11 ist erreichbar (WAYLAND_DISPLAY, DISPLAY)." +
                    (gruende.Count == 0 ? "" : " " + string.Join(" ", gruende)));
        return (wayland, x11, weg);
    }

    /// <summary>
    /// Eine Verbindung wagen: ein Versagen wird mit Typ und Meldung als Grund vermerkt, und es kommt
    /// <c>null</c> zurück.
    /// </summary>
    private static T? Versuche<T>(Func<T> lade, string name, List<string> gruende) where T : class
    {
        // Failures become null plus a reason so the caller can still fall back to the other path.
        try { return lade(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            gruende.Add($"{name}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Das Aussehen aus der Umgebung, den Einstellungsdateien und <c>gsettings</c> holen und mit
    /// <see cref="LinuxDarstellung.Ermittle"/> auswerten.
    /// </summary>
    public static SystemDarstellung LeseDarstellung(Func<string, string?> umgebung, Func<string, string?> datei, Func<string, string?> gsettings)
    {
        ArgumentNullException.ThrowIfNull(umgebung);
        ArgumentNullException.ThrowIfNull(datei);
        ArgumentNullException.ThrowIfNull(gsettings);
        var desktop = LinuxDarstellung.Desktop(umgebung("XDG_CURRENT_DESKTOP"));
        // Der nutzbare XDG_CONFIG_HOME (leer = nicht gesetzt), sonst ~/.config.
        string konfigHome = umgebung("XDG_CONFIG_HOME") is { Length: > 0 } xdg ? xdg.TrimEnd('/') : (umgebung("HOME") ?? "").TrimEnd('/') + "/.config";
        // On KDE gsettings is never started; its values stay null and kdeglobals is read instead.
        var (grafik, wert, schrift, barriere) = desktop == LinuxDesktop.Kde ? default
            : (gsettings("org.gnome.desktop.interface color-scheme"), gsettings("org.gnome.desktop.interface accent-color"),
               gsettings("org.gnome.desktop.interface font-name"), gsettings("org.gnome.desktop.a11y.interface high-contrast"));
        var kde = desktop == LinuxDesktop.Kde ? datei(konfigHome + "/kdeglobals") : null;
        var gnomeAnimationen = desktop == LinuxDesktop.Kde ? null : gsettings("org.gnome.desktop.interface enable-animations");
        return LinuxDarstellung.Ermittle(desktop, (grafik, wert, schrift, barriere), kde, datei(konfigHome + "/gtk-3.0/settings.ini"),
            umgebung("GTK_THEME"), gnomeAnimationen);
    }
}
