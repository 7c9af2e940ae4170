using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Nodes;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Wayland-Fenster durch <see cref="LinuxHost"/> auf sway headless (tests/run.sh): geprüft wird mit swaymsg (Baum, kill)
/// und grim (Pixel).
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class WaylandFensterTests
{
    [Fact]
    public void Starte_verbindet_und_kehrt_nach_dem_letzten_vom_Compositor_geschlossenen_Fenster_zurueck()
    {
        using var lauf = new WaylandLauf();
        Assert.Equal(LinuxWeg.Wayland, lauf.Host.Weg);
        bool abbrechen = true;
        int fragen = 0;
        var a = lauf.Oeffne("WlEnde A", vorbereite: f => f.SchliessenAngefragt += e => { fragen++; e.Cancel = abbrechen; });
        var b = lauf.Oeffne("WlEnde B");
        // Ein Einspruch hält das Fenster offen; ohne ihn schließt es, und mit dem letzten endet Starte.
        WaylandLauf.Sway("[title=\"WlEnde A\"] kill");
        X11Lauf.Warte(() => lauf.Auf(() => fragen) == 1);
        Assert.False(lauf.Ende(200));
        Assert.NotNull(WaylandLauf.Knoten("WlEnde A"));
        lauf.Auf(() => abbrechen = false);
        WaylandLauf.Sway("[title=\"WlEnde A\"] kill");
        X11Lauf.Warte(() => lauf.Hat(a, FensterAenderungsArt.Geschlossen));
        X11Lauf.Warte(() => WaylandLauf.Knoten("WlEnde A") == null);
        Assert.False(lauf.Ende(200));
        WaylandLauf.Sway("[title=\"WlEnde B\"] kill");
        Assert.True(lauf.Ende(5000));
        Assert.True(lauf.Hat(b, FensterAenderungsArt.Geschlossen));
        Assert.Null(lauf.Fehler);
    }

    [Fact]
    public void Fenster_hat_Titel_Rahmen_des_Compositors_und_zeigt_seine_Pixel()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("Bild äö");
        var knoten = WaylandLauf.Knoten("Bild äö")!;
        Assert.Equal("org.wellavik.ui", (string?)knoten["app_id"]);
        // Serverseitige Rahmen: sway zeichnet Titelleiste und Rand ("csd" hieße: der Client zeichnet sie).
        Assert.Equal("normal", (string?)knoten["border"]);
        Assert.True((int)knoten["deco_rect"]!["height"]! > 0);
        var (x, y, breite, hoehe) = WaylandLauf.Inhalt(knoten);
        Assert.Equal(new Size(breite, hoehe), lauf.Auf(() => f.Groesse));
        X11Lauf.Warte(() => WaylandLauf.Pixel(x + 7, y + 5) == 0xFF0000 && WaylandLauf.Pixel(x + breite - 3, y + hoehe - 3) == 0x2060A0);
        // FordereBildAn bringt den nächsten Takt.
        int vorher = lauf.Auf(() => lauf.Takte);
        lauf.Auf(f.FordereBildAn);
        X11Lauf.Warte(() => lauf.Auf(() => lauf.Takte) > vorher);
    }

    [Fact]
    public void Groesse_und_Zustaende_gehen_an_sway_und_kommen_zurueck()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlZustand");
        // Gekachelt meldet sway einem xdg_wm_base der Version 1 „maximiert“; schwebend nicht mehr.
        Assert.Equal(WindowState.Maximized, lauf.Auf(() => f.Zustand));
        Assert.True(lauf.Hat(f, FensterAenderungsArt.Maximiert));
        WaylandLauf.Sway("[title=\"WlZustand\"] floating enable");
        X11Lauf.Warte(() => lauf.Hat(f, FensterAenderungsArt.Normal) && lauf.Auf(() => f.Zustand) == WindowState.Normal);
        // Schwebend übernimmt sway die Größe, die das Fenster selbst wählt.
        lauf.Auf(() => f.SetzeGroesse(new Size(260, 170)));
        Assert.True(lauf.Hat(f, FensterAenderungsArt.Groesse));
        X11Lauf.Warte(() => WaylandLauf.Inhalt(WaylandLauf.Knoten("WlZustand")!) is (_, _, 260, 170));
        foreach (var (zustand, art) in new[]
        {
            (WindowState.Fullscreen, FensterAenderungsArt.Vollbild),
            (WindowState.Normal, FensterAenderungsArt.Normal),
            (WindowState.Minimized, FensterAenderungsArt.Minimiert),
        })
        {
            lauf.Geleert();
            lauf.Auf(() => f.SetzeZustand(zustand));
            X11Lauf.Warte(() => lauf.Hat(f, art) && lauf.Auf(() => f.Zustand) == zustand);
            Assert.Equal(zustand == WindowState.Fullscreen ? 1 : 0, (int)WaylandLauf.Knoten("WlZustand")!["fullscreen_mode"]!);
        }
        // Vollbild füllt die Ausgabe.
        lauf.Auf(() => f.SetzeZustand(WindowState.Fullscreen));
        X11Lauf.Warte(() => lauf.Auf(() => f.Groesse) == new Size(1024, 768));
    }

    [Fact]
    public void Ganzzahlige_Skala_der_Ausgabe_wird_Skalierung_und_Pufferskala()
    {
        using var lauf = new WaylandLauf();
        var f = lauf.Oeffne("WlSkala");
        try
        {
            WaylandLauf.Sway("output", "HEADLESS-1", "scale", "2");
            X11Lauf.Warte(() => lauf.Hat(f, FensterAenderungsArt.Skalierung) && lauf.Auf(() => f.Skalierung) == 2);
            // Der Puffer hat doppelt so viele Pixel wie das Fenster Einheiten: der rote Pixel (7, 5) liegt in grims 8×6 für 4×3 Einheiten.
            X11Lauf.Warte(() => WaylandLauf.Inhalt(WaylandLauf.Knoten("WlSkala")!) is var (x, y, _, _)
                && WaylandLauf.Bild(x, y, 4, 3) is { Length: 8 * 6 * 3 } bild && bild[(5 * 8 + 7) * 3] == 0xFF && bild[(5 * 8 + 6) * 3] == 0x20);
            lauf.Geleert();
        }
        finally { WaylandLauf.Sway("output", "HEADLESS-1", "scale", "1"); }
        X11Lauf.Warte(() => lauf.Hat(f, FensterAenderungsArt.Skalierung) && lauf.Auf(() => f.Skalierung) == 1);
    }
}

/// <summary>Ein LinuxHost auf eigenem Thread unter Wayland (sway aus tests/run.sh); seine Fenster malen in jedem Takt.</summary>
[SupportedOSPlatform("linux")]
internal sealed class WaylandLauf() : HostLauf(null,
    [("WAYLAND_DISPLAY", Environment.GetEnvironmentVariable("TEST_WAYLAND_DISPLAY")), ("WELLAVIK_UI_BACKEND", "wayland")])
{
    public int Takte { get; private set; }

    /// <summary>Öffnet ein Fenster, das in jedem Takt seine Fläche blau (ein Pixel rot) zeigt, und wartet, bis sway es führt.</summary>
    public WaylandFenster Oeffne(string titel, Action<WaylandFenster>? vorbereite = null)
    {
        var f = Auf(() =>
        {
            var f = Assert.IsType<WaylandFenster>(Host.ErzeugeFenster(new FensterOptionen(titel, 200, 150)));
            f.BildTakt += _ =>
            {
                Takte++;
                var (breite, hoehe) = Plattformmass.InPixel(f.Groesse, f.Skalierung);
                var flaeche = new PixelFlaeche(breite, hoehe);
                Array.Fill(flaeche.Pixel, 0xFF2060A0u);
                flaeche.Pixel[5 * flaeche.Breite + 7] = 0xFFFF0000u;
                f.ZeigeBereiche([flaeche.Gesamt], flaeche);
            };
            return Zeige(f, vorbereite);
        });
        Warte(() => Knoten(titel) is { } k && (bool)k["visible"]! && Inhalt(k) is var (_, _, b, h) && Auf(() => f.Groesse) == new Size(b, h));
        return f;
    }

    /// <summary>Die Verbindung des Hosts.</summary>
    public WaylandVerbindung Verbindung => (WaylandVerbindung)typeof(LinuxHost).GetField("_wayland",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Host)!;

    /// <summary>Ein Befehl an sway.</summary>
    public static string Sway(params string[] befehl) => Rufe("swaymsg", befehl);

    /// <summary>Das Fenster mit dem Titel im Baum von sway, oder null.</summary>
    public static JsonNode? Knoten(string titel)
    {
        static JsonNode? Suche(JsonNode k, string titel) =>
            (string?)k["name"] == titel && k["app_id"] != null ? k
            : k["nodes"]!.AsArray().Concat(k["floating_nodes"]!.AsArray()).Select(n => Suche(n!, titel)).FirstOrDefault(n => n != null);
        return Suche(JsonNode.Parse(Rufe("swaymsg", "-r", "-t", "get_tree"))!, titel);
    }

    /// <summary>Lage und Größe des Fensterinhalts im Layout.</summary>
    public static (int X, int Y, int Breite, int Hoehe) Inhalt(JsonNode k) =>
        ((int)k["rect"]!["x"]! + (int)k["window_rect"]!["x"]!, (int)k["rect"]!["y"]! + (int)k["window_rect"]!["y"]!,
         (int)k["window_rect"]!["width"]!, (int)k["window_rect"]!["height"]!);

    /// <summary>Ein Pixel des Bildschirms als 0xRRGGBB, gelesen mit grim (mitZeiger: samt Mauszeiger).</summary>
    public static uint Pixel(int x, int y, bool mitZeiger = false)
    {
        var ppm = Bild(x, y, 1, 1, mitZeiger);
        return ppm.Length == 3 ? (uint)(ppm[0] << 16 | ppm[1] << 8 | ppm[2]) : 0xFFFFFFFF;
    }

    /// <summary>Die RGB-Bytes eines Bildschirmausschnitts (grim, PPM ohne Kopf).</summary>
    public static byte[] Bild(int x, int y, int breite, int hoehe, bool mitZeiger = false)
    {
        var start = new ProcessStartInfo("grim") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (mitZeiger ? new[] { "-c" } : []).Concat(["-g", $"{x},{y} {breite}x{hoehe}", "-t", "ppm", "-"])) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        using var aus = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(aus);
        Assert.True(p.WaitForExit(10000), "grim hängt");
        var d = aus.ToArray();
        // Kopf: P6, Breite Höhe, Maximum, je durch Leerraum getrennt.
        int stelle = 0;
        for (int felder = 0; felder < 4 && stelle < d.Length; stelle++) if (char.IsWhiteSpace((char)d[stelle]) && !char.IsWhiteSpace((char)d[stelle - 1])) felder++;
        return d[stelle..];
    }
}

/// <summary>
/// Ein kleiner Wayland-Client über das Drahtprotokoll (ohne Deskriptoren): bindet Globale, sendet Anfragen, liest Ereignisse.
/// Dient als virtueller Zeiger (zwlr_virtual_pointer_v1) und als Eingabemethode (zwp_input_method_v2).
/// </summary>
internal sealed class WaylandDraht : IDisposable
{
    private readonly Socket _s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly Dictionary<string, uint> _globale = new();
    private readonly uint _registry;
    private uint _neu = 2;

    /// <summary>Bekommt jedes Ereignis: Objekt, Opcode, Argumente.</summary>
    public Action<uint, int, byte[]>? Ereignis { get; set; }

    public WaylandDraht()
    {
        _s.Connect(new UnixDomainSocketEndPoint(Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!,
            Environment.GetEnvironmentVariable("TEST_WAYLAND_DISPLAY")!)));
        _registry = Neu();
        Sende(1, 1, _registry);
        Ereignis = (id, op, d) => { if (id == _registry && op == 0) _globale.TryAdd(Text(d, 4), BinaryPrimitives.ReadUInt32LittleEndian(d)); };
        Rundreise();
        Ereignis = null;
    }

    public uint Neu() => _neu++;

    /// <summary>Bindet ein Globales in der Version.</summary>
    public uint Binde(string schnittstelle, uint version)
    {
        Assert.True(_globale.TryGetValue(schnittstelle, out var name), schnittstelle + " fehlt");
        var id = Neu();
        Sende(_registry, 0, name, schnittstelle, version, id);
        return id;
    }

    /// <summary>Eine Anfrage; Argumente uint, int oder string.</summary>
    public void Sende(uint objekt, int opcode, params object[] argumente)
    {
        var rumpf = new List<byte>();
        foreach (var a in argumente)
        {
            if (a is uint u) rumpf.AddRange(BitConverter.GetBytes(u));
            else if (a is int i) rumpf.AddRange(BitConverter.GetBytes(i));
            else
            {
                var s = Encoding.UTF8.GetBytes((string)a + "\0");
                rumpf.AddRange(BitConverter.GetBytes((uint)s.Length));
                rumpf.AddRange(s);
                while (rumpf.Count % 4 != 0) rumpf.Add(0);
            }
        }
        var kopf = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(kopf, objekt);
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), (uint)((8 + rumpf.Count) << 16 | opcode));
        _s.Send([.. kopf, .. rumpf]);
    }

    /// <summary>wl_display.sync: liest Ereignisse, bis der Compositor alles davor bearbeitet hat.</summary>
    public void Rundreise()
    {
        uint rueckruf = Neu();
        Sende(1, 0, rueckruf);
        _s.ReceiveTimeout = 5000;
        var kopf = new byte[8];
        while (true)
        {
            Lies(kopf);
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(kopf);
            uint wort = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(4));
            var daten = new byte[(wort >> 16) - 8];
            Lies(daten);
            if (id == 1 && (wort & 0xFFFF) == 0) throw new InvalidOperationException("Wayland-Fehler: " + Text(daten, 8));
            if (id == rueckruf) return;
            Ereignis?.Invoke(id, (int)(wort & 0xFFFF), daten);
        }
    }

    private void Lies(byte[] puffer)
    {
        for (int n = 0; n < puffer.Length;)
        {
            int r = _s.Receive(puffer, n, puffer.Length - n, SocketFlags.None);
            if (r == 0) throw new EndOfStreamException();
            n += r;
        }
    }

    private static string Text(byte[] d, int stelle) =>
        Encoding.UTF8.GetString(d, stelle + 4, (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(stelle)) - 1);

    public void Dispose() => _s.Dispose();
}
