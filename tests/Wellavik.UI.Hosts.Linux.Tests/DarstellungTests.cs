/*
 * Each test checks how the Linux host reads the desktop's look: a light or dark preference, accent
 * colour, font, high contrast and reduced motion. The first test writes real GTK, gsettings
 * keyfile and KDE files into a temporary config directory and lets a LinuxHost read them under a
 * chosen desktop. The second passes lookups for environment, files and gsettings straight to
 * LinuxWahl.LeseDarstellung. The third wires a DarstellungsAbo so that values are read on the
 * thread pool and reported through a dispatcher, and checks that a single change is reported once,
 * on that dispatcher's thread.
 */
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Das Aussehen des Desktops: gtk-3.0/settings.ini, gsettings (GNOME), kdeglobals (KDE), und sein Abo.</summary>
public class DarstellungTests
{
    /// <summary>
    /// Shared GTK file content: it asks for the dark theme and names a font, so each case shows
    /// whether another source overrides that preference.
    /// </summary>
    private const string GtkIni = "[Settings]\ngtk-application-prefer-dark-theme=1\ngtk-font-name=Noto Sans 10\n";

    /// <summary>
    /// Both rows see the same files and differ only in XDG_CURRENT_DESKTOP. The GNOME row takes
    /// "Ubuntu" from font-name 'Ubuntu 11' without its size, contrast from the a11y group and
    /// reduced motion from enable-animations=false. The KDE row takes accent 233,84,32 and "Noto
    /// Serif" from kdeglobals and reduced motion from AnimationDurationFactor=0.
    /// </summary>
    [Theory]
    // GNOME: "default" lässt die Vorliebe der GTK-Datei stehen; gsettings gibt Schrift, Kontrast, Bewegung.
    [InlineData("ubuntu:GNOME", 53, 132, 228, true, true, "Ubuntu", true)]
    // KDE: gsettings bleibt ungefragt; der helle Fensterhintergrund schlägt die GTK-Vorliebe.
    [InlineData("KDE", 233, 84, 32, false, false, "Noto Serif", true)]
    public void Host_LiestDieDarstellungDesDesktops(string desktop, byte r, byte g, byte b, bool dunkel, bool kontrast,
        string schrift, bool bewegungVerringert)
    {
        // The directory becomes XDG_CONFIG_HOME and is removed recursively in the finally block
        // even when an assertion fails.
        var konfig = Directory.CreateTempSubdirectory("darstellung").FullName;
        try
        {
            Directory.CreateDirectory(konfig + "/gtk-3.0");
            Directory.CreateDirectory(konfig + "/glib-2.0/settings");
            File.WriteAllText(konfig + "/gtk-3.0/settings.ini", GtkIni);
            // Das keyfile-Backend liest gsettings aus $XDG_CONFIG_HOME/glib-2.0/settings/keyfile.
            File.WriteAllText(konfig + "/glib-2.0/settings/keyfile",
                "[org/gnome/desktop/interface]\ncolor-scheme='default'\nfont-name='Ubuntu 11'\nenable-animations=false\n\n" +
                "[org/gnome/desktop/a11y/interface]\nhigh-contrast=true\n");
            File.WriteAllText(konfig + "/kdeglobals",
                "[General]\nAccentColor=233,84,32\nfont=Noto Serif,10,-1,5,50,0,0,0,0,0\n\n" +
                "[Colors:Window]\nBackgroundNormal=239,240,241\n\n[KDE]\nAnimationDurationFactor=0\n");
            // GTK_THEME is passed as null, so a theme set in the surrounding environment cannot
            // change the dark-mode result.
            using var _ = new SchleifeUmgebung(("XDG_CURRENT_DESKTOP", desktop), ("XDG_CONFIG_HOME", konfig),
                ("GSETTINGS_BACKEND", "keyfile"), ("GTK_THEME", null));
            using var host = new LinuxHost();
            Assert.Equal(new SystemDarstellung(Color.FromRgb(r, g, b), dunkel, kontrast, schrift, null, bewegungVerringert),
                host.LeseSystemDarstellung());
            // Ohne Namen bleibt die Begrenzung ohne Namen.
            Assert.Null(LinuxText.BegrenzeName(null));
        }
        finally { Directory.Delete(konfig, true); }
    }

    /// <summary>
    /// Rows show precedence: a gsettings scheme of 'prefer-light' overrides the GTK file, and an
    /// empty scheme does not count. On KDE, gsettings is ignored: Breeze stays light even with
    /// 'prefer-dark'. The lower-case "kde" row names BreezeDark, but the light window background
    /// 239,240,241 makes the result light. A GTK theme name ending in -dark also counts as dark.
    /// </summary>
    [Theory]
    [InlineData("GNOME", GtkIni, "'prefer-light'", null, null, false)]  // das Schema setzt die GTK-Vorliebe zurück
    [InlineData("GNOME", GtkIni, null, null, null, true)]               // ohne Schema bleibt sie
    [InlineData(null, null, "'prefer-dark'", null, null, true)]         // unbekannter Desktop: der GNOME-Zweig
    [InlineData("XFCE", null, "''", null, "Adwaita:dark", true)]        // GTK_THEME mit :dark; leeres Schema zählt nicht
    [InlineData("GNOME", "[Settings]\ngtk-theme-name=Adwaita-dark\n", null, null, null, true)]
    [InlineData("KDE", null, "'prefer-dark'", "[General]\nColorScheme=BreezeDark\n", null, true)]
    [InlineData("kde", null, null, "[General]\nColorScheme=BreezeDark\n[Colors:Window]\nBackgroundNormal=239,240,241\n", null, false)]
    [InlineData("KDE", null, "'prefer-dark'", "[General]\nColorScheme=Breeze\n", null, false)]
    public void Wahl_Dunkelmodus(string? desktop, string? gtkIni, string? schema, string? kdeglobals, string? gtkTheme, bool erwartet)
    {
        // Ein leeres XDG_CONFIG_HOME gilt als nicht gesetzt: die Dateien liegen unter $HOME/.config.
        var umgebung = new Dictionary<string, string?> { ["XDG_CURRENT_DESKTOP"] = desktop, ["XDG_CONFIG_HOME"] = "", ["HOME"] = "/h/", ["GTK_THEME"] = gtkTheme };
        // Any path not in this map reads as null, which counts as a missing file; a null entry
        // also means the file is absent.
        var dateien = new Dictionary<string, string?> { ["/h/.config/gtk-3.0/settings.ini"] = gtkIni, ["/h/.config/kdeglobals"] = kdeglobals };
        // The third lookup gets "schema key" and answers only for the colour-scheme key, so font,
        // contrast and animation settings all read as unset here.
        var darstellung = LinuxWahl.LeseDarstellung(n => umgebung.GetValueOrDefault(n), p => dateien.GetValueOrDefault(p),
            s => s == "org.gnome.desktop.interface color-scheme" ? schema : null);
        Assert.Equal(erwartet, darstellung.Dunkelmodus);
    }

    [Fact]
    public void Abo_MeldetEineAenderungEinmal_AufDemFadenDesDispatchers()
    {
        // The read delegate captures this variable, so setting it after Setze is the change that
        // the next check must find.
        bool dunkel = false;
        var meldungen = new List<int>();
        var fertig = new SemaphoreSlim(0);
        using var faden = new SchleifeFaden();
        // Verdrahtet wie im LinuxHost: gelesen im Thread-Pool, gemeldet über den Dispatcher.
        var abo = new DarstellungsAbo(
            () => new SystemDarstellung(Color.FromRgb(1, 2, 3), dunkel, false, "Cantarell", null, false),
            arbeit => ThreadPool.UnsafeQueueUserWorkItem(a => a(), arbeit, false),
            arbeit => faden.Dispatcher.Post(DispatcherPrioritaet.Level1, () => { arbeit(); fertig.Release(); }),
            neu => meldungen.Add(Environment.CurrentManagedThreadId));
        abo.Setze(new SystemDarstellung(Color.FromRgb(1, 2, 3), false, false, "Cantarell", null, false));
        dunkel = true;
        // The test waits on fertig after each post, so each check's dispatcher step has run before
        // the next starts. The second check finds the same value as the first, so it must not add
        // a second report.
        for (int i = 0; i < 2; i++)
        {
            faden.Dispatcher.Post(DispatcherPrioritaet.Level1, abo.Pruefe);
            Assert.True(fertig.Wait(5000));
        }
        // A single entry holding the loop thread's id shows that the change was reported once and
        // on the dispatcher's thread, not on the pool thread that did the read.
        Assert.Equal([faden.Id], meldungen);
        Assert.True(abo.Aktuell!.Dunkelmodus);
    }
}
