using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>
/// Ziehen und Ablegen unter Wayland durch <see cref="LinuxHost"/> auf sway headless: ein Fenster des Hosts zieht über
/// das Datengerät auf ein zweites; den Zeiger führt ein Client über zwlr_virtual_pointer_v1.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class ZiehenWaylandTests
{
    [Fact]
    public void Ein_Fenster_zieht_Text_auf_ein_anderes()
    {
        using var lauf = new ZiehenWaylandLauf();
        var ziel = new EingabeVerwaltung();
        var a = lauf.Oeffne("ZiehenWl A");
        var b = lauf.Oeffne("ZiehenWl B", f =>
        {
            ((IHostAblage)f).SetzeAblageziel(ziel);
            f.Eingabe += e =>
            {
                if (e.Art == EingabeArt.Ablageziehen) ziel.AblageWirkung = DragDropEffects.Move;
                if (e.Art == EingabeArt.Ablegen) ziel.AblageErgebnis = DragDropEffects.Move;
            };
        });
        // sway stellt A links und B rechts nebeneinander; erst danach zielt der Zeiger.
        X11Lauf.Warte(() => lauf.Auf(() => a.Groesse.Width < 600 && b.Groesse.Width < 600));
        using var zeiger = new ZiehenZeiger();
        // Der Host holt sich den Zeiger erst, wenn der Sitz einen hat: bewegen, bis das Fenster es merkt.
        int schritt = 0;
        X11Lauf.Warte(() =>
        {
            zeiger.Bewege(256 + schritt++ % 2, 384);
            return lauf.Eingaben(a).Any(e => e.Art == EingabeArt.Zeigerbewegt);
        });
        zeiger.Taste(true);
        X11Lauf.Warte(() => lauf.Eingaben(a).Any(e => e.Art == EingabeArt.Zeigergedrueckt));

        var daten = new DataObject();
        daten.Setze("text/plain;charset=utf-8", "Grüße"u8.ToArray());
        var fahrt = lauf.Auf(() => ((IHostZiehen)a).ZieheHinausAsync(daten, DragDropEffects.Copy | DragDropEffects.Move));
        // Auf B, zurück auf A (B meldet das Verlassen), wieder auf B und loslassen.
        foreach (var (x, art) in new[] { (768, EingabeArt.Ablageziehen), (256, EingabeArt.Ablageverlassen), (769, EingabeArt.Ablageziehen) })
        {
            zeiger.Bewege(x, 384);
            X11Lauf.Warte(() => lauf.Eingaben(b).LastOrDefault()?.Art == art);
        }
        Assert.False(fahrt.IsCompleted);
        zeiger.Taste(false);
        Assert.True(fahrt.Wait(5000));
        Assert.Equal(DragDropEffects.Move, fahrt.Result);

        var ablagen = lauf.Eingaben(b).Where(e => e.Art is EingabeArt.Ablageziehen or EingabeArt.Ablageverlassen or EingabeArt.Ablegen).ToList();
        Assert.Equal(EingabeArt.Ablegen, ablagen[^1].Art);
        Assert.Equal(DragDropEffects.Copy | DragDropEffects.Move, ablagen[^1].Erlaubt);
        Assert.Equal("Grüße", Encoding.UTF8.GetString(Ziehformate.Inhalt(ablagen[^1].Daten!, "text/plain")!));
        Assert.NotNull(ablagen[0].Daten);
        // Das Loslassen ging an den Compositor; die Quelle bekommt es nachgereicht.
        X11Lauf.Warte(() => lauf.Eingaben(a).Any(e => e.Art == EingabeArt.Zeigerlosgelassen));
    }

    // wl_data_device_manager: 1 kopieren, 2 verschieben, 4 fragen; Fragen gilt als Kopieren, Verweisen gibt es nicht.
    [Theory]
    [InlineData(4u, DragDropEffects.Copy)]
    [InlineData(6u, DragDropEffects.Copy | DragDropEffects.Move)]
    [InlineData(8u, DragDropEffects.None)]
    public void Wayland_Aktionen_als_Wirkungen(uint aktionen, DragDropEffects wirkungen) =>
        Assert.Equal(wirkungen, WaylandZiehen.Wirkungen(aktionen));

    [Theory]
    [InlineData(DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link, 3u, 2u)]
    [InlineData(DragDropEffects.Copy | DragDropEffects.Link, 1u, 1u)]
    [InlineData(DragDropEffects.Link, 0u, 0u)]
    public void Wirkungen_als_Wayland_Aktionen(DragDropEffects wirkungen, uint aktionen, uint bevorzugt)
    {
        Assert.Equal(aktionen, WaylandZiehen.Aktionen(wirkungen));
        Assert.Equal(bevorzugt, WaylandZiehen.Bevorzugt(wirkungen));
    }
}

/// <summary>Ein LinuxHost auf eigenem Thread unter Wayland (sway aus tests/run.sh).</summary>
[SupportedOSPlatform("linux")]
internal sealed class ZiehenWaylandLauf : IDisposable
{
    private readonly Thread _thread;
    private readonly TaskCompletionSource _bereit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentQueue<(IHostWindow Fenster, EingabeEreignis Was)> _eingaben = new();
    private readonly List<IHostWindow> _fenster = new();
    private readonly SchleifeUmgebung _umgebung;
    private Dispatcher? _dispatcher;
    private IHostWindow? _halter;

    public LinuxHost Host { get; } = new();

    public ZiehenWaylandLauf()
    {
        _umgebung = new SchleifeUmgebung(("WAYLAND_DISPLAY", Environment.GetEnvironmentVariable("TEST_WAYLAND_DISPLAY")),
            ("WELLAVIK_UI_BACKEND", "wayland"));
        _thread = new Thread(() =>
        {
            try
            {
                Host.Starte(() =>
                {
                    _dispatcher = Dispatcher.Aktuell;
                    _halter = Host.ErzeugeFenster(new FensterOptionen("WlHalter", 10, 10));
                    _bereit.SetResult();
                });
            }
            catch (Exception e) { _bereit.TrySetException(e); }
        }) { IsBackground = true };
        _thread.Start();
        Assert.True(_bereit.Task.Wait(20000), "Starte kam nicht in Gang");
    }

    /// <summary>Öffnet ein Fenster, das in jedem Takt seine Fläche zeigt, und wartet, bis sway es führt.</summary>
    public IHostWindow Oeffne(string titel, Action<IHostWindow>? vorbereite = null)
    {
        Auf(() =>
        {
            var f = Host.ErzeugeFenster(new FensterOptionen(titel, 200, 150));
            Assert.IsType<WaylandFenster>(f);
            f.Eingabe += e => _eingaben.Enqueue((f, e));
            f.BildTakt += _ =>
            {
                var flaeche = new PixelFlaeche((int)f.Groesse.Width, (int)f.Groesse.Height);
                Array.Fill(flaeche.Pixel, 0xFF808080u);
                f.ZeigeBereiche([flaeche.Gesamt], flaeche);
            };
            f.Geaendert += g => { if (g.Art == FensterAenderungsArt.Groesse) f.FordereBildAn(); };
            vorbereite?.Invoke(f);
            f.FordereBildAn();
            f.Zeige();
            _fenster.Add(f);
        });
        // sway legt die Größe fest: das Fenster ist eingeordnet.
        var f = _fenster[^1];
        X11Lauf.Warte(() => Auf(() => f.Groesse) != new Size(200, 150));
        return f;
    }

    public List<EingabeEreignis> Eingaben(IHostWindow f) => _eingaben.Where(m => m.Fenster == f).Select(m => m.Was).ToList();

    /// <summary>Führt die Arbeit auf dem Thread des Hosts aus.</summary>
    public T Auf<T>(Func<T> arbeit)
    {
        var fertig = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher!.Post(DispatcherPrioritaet.Level1, () =>
        {
            try { fertig.SetResult(arbeit()); }
            catch (Exception e) { fertig.SetException(e); }
        });
        Assert.True(fertig.Task.Wait(10000), "Der Host-Thread antwortet nicht");
        return fertig.Task.Result;
    }

    public void Auf(Action arbeit) => Auf(() => { arbeit(); return 0; });

    public void Dispose()
    {
        if (_thread.IsAlive)
        {
            try { Auf(() => { foreach (var f in _fenster.Append(_halter)) (f as IDisposable)?.Dispose(); }); }
            finally { _thread.Join(5000); }
        }
        Host.Dispose();
        _umgebung.Dispose();
    }
}

/// <summary>Ein Zeiger für sway: ein eigener Wayland-Client, der zwlr_virtual_pointer_v1 über das Drahtprotokoll spricht.</summary>
internal sealed class ZiehenZeiger : IDisposable
{
    private readonly Socket _s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private uint _neu = 2, _zeiger;

    public ZiehenZeiger()
    {
        _s.Connect(new UnixDomainSocketEndPoint(Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!,
            Environment.GetEnvironmentVariable("TEST_WAYLAND_DISPLAY")!)));
        uint registry = _neu++;
        Sende(1, 1, registry);
        uint manager = 0;
        Rundreise((id, op, d) =>
        {
            if (id == registry && op == 0 && Text(d, 4) == "zwlr_virtual_pointer_manager_v1")
            {
                manager = _neu++;
                Sende(registry, 0, BinaryPrimitives.ReadUInt32LittleEndian(d), "zwlr_virtual_pointer_manager_v1", 1u, manager);
            }
        });
        Assert.NotEqual(0u, manager);
        _zeiger = _neu++;
        Sende(manager, 0, 0u, _zeiger);
    }

    /// <summary>Führt den Zeiger an eine Stelle des Layouts (1024×768).</summary>
    public void Bewege(int x, int y)
    {
        Sende(_zeiger, 1, 0u, (uint)x, (uint)y, 1024u, 768u);
        Sende(_zeiger, 4);
        Rundreise();
    }

    /// <summary>Drückt oder löst den linken Knopf (BTN_LEFT).</summary>
    public void Taste(bool gedrueckt)
    {
        Sende(_zeiger, 2, 0u, 0x110u, gedrueckt ? 1u : 0u);
        Sende(_zeiger, 4);
        Rundreise();
    }

    private void Sende(uint objekt, int opcode, params object[] argumente)
    {
        var rumpf = new List<byte>();
        foreach (var a in argumente)
        {
            if (a is uint u) rumpf.AddRange(BitConverter.GetBytes(u));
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
    private void Rundreise(Action<uint, int, byte[]>? ereignis = null)
    {
        uint rueckruf = _neu++;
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
            ereignis?.Invoke(id, (int)(wort & 0xFFFF), daten);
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
