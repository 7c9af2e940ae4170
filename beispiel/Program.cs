/*
 * Opens one window through the Linux host. On each frame tick it redraws a time-shifted gradient
 * into a pixel surface, shows it and requests the next frame. It prints every input and window
 * change to the console.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Raster;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

// Ein Fenster: bei jedem Bildtakt ein neues Bild, jede Eingabe und Änderung auf die Konsole; zu = Ende.
using var host = new LinuxHost();
host.Starte(() =>
{
    var fenster = host.ErzeugeFenster(new FensterOptionen("Wellavik-Beispiel", 400, 300));
    PixelFlaeche? flaeche = null;
    fenster.BildTakt += zeit =>
    {
        var (breite, hoehe) = Plattformmass.InPixel(fenster.Groesse, fenster.Skalierung);
        // The surface is rebuilt only when the pixel size changes. While flaeche is null, the
        // first comparison is already true, so flaeche.Hoehe is never read on null.
        if (flaeche?.Breite != breite || flaeche.Hoehe != hoehe) flaeche = new PixelFlaeche(breite, hoehe);
        // Ein Verlauf, der mit der Zeit wandert.
        for (int y = 0; y < hoehe; y++)
            for (int x = 0; x < breite; x++)
                flaeche.Pixel[y * breite + x] = 0xFF000000u | (uint)((x + zeit / 10) & 0xFF) << 16 | (uint)(y & 0xFF) << 8 | 0x80;
        fenster.ZeigeBereiche([flaeche.Gesamt], flaeche);
        // Requesting the next frame from inside the tick keeps the animation running.
        fenster.FordereBildAn();
    };
    fenster.Eingabe += e => Console.WriteLine(e.Art switch
    {
        EingabeArt.Taste => $"Taste {e.Key} {(e.Gedrueckt ? "gedrückt" : "losgelassen")} {e.Modifikatoren}",
        EingabeArt.Text or EingabeArt.Komposition => $"{e.Art} \"{e.Text}\"",
        EingabeArt.Rad => $"Rad {e.DeltaX} {e.DeltaY} bei {e.Lage}",
        _ => $"{e.Art} {e.Knopf} bei {e.Lage}",
    });
    fenster.Geaendert += a => Console.WriteLine($"Fenster {a.Art}: {a.Groesse}, Maßstab {a.Skalierung}");
    fenster.Zeige();
});
