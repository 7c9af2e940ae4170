using System.Runtime.InteropServices;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Ein geteilter Pufferspeicher: eine anonyme Datei (<c>memfd_create</c>) samt <c>wl_shm_pool</c> und
/// <c>wl_buffer</c>.
/// </summary>
/// <remarks>
/// <para>
/// Die Pixel liegen als 32-Bit-Ganzzahlen <c>0xAARRGGBB</c> vor — das ist <c>wl_shm_format.argb8888</c>
/// (<c>0</c>) bzw. <c>xrgb8888</c> (<c>1</c>). Mit <c>alpha</c> wird argb8888 gemeldet, sonst xrgb8888.
/// </para>
/// <para>
/// Der <c>wl_buffer</c> gehoert dem Compositor, sobald er angehaengt ist; erst mit <c>release</c>
/// wird <see cref="Belegt"/> wieder <c>false</c> und der Stand darf neu gefuellt werden.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed unsafe class WaylandPuffer : IDisposable
{
    private const uint FormatArgb8888 = 0;
    private const uint FormatXrgb8888 = 1;
    private readonly nint _speicher;
    private readonly nuint _laenge;
    private readonly int _fd;

    /// <summary>Haelt den Puffer fest, bis der Rueckruf des Compositors ihn nicht mehr erreichen muss.</summary>
    private GCHandle _selbst;

    public WaylandPuffer(WaylandVerbindung verbindung, int breite, int hoehe, bool alpha = false)
    {
        Breite = breite;
        Hoehe = hoehe;
        // 4 Bytes je Pixel (32-Bit-Ganzzahl argb8888)
        var laenge = (ulong)breite * (ulong)hoehe * 4UL;
        _laenge = (nuint)laenge;

        _fd = Libc.MemfdCreate("wellavik-ui", 1u);
        if (_fd < 0)
        {
            throw new InvalidOperationException($"memfd_create ist gescheitert (errno {Marshal.GetLastPInvokeError()}).");
        }

        // The anonymous file starts empty; it must be sized before mmap, or touching the mapping
        // would fault.
        if (Libc.Ftruncate(_fd, (long)_laenge) != 0)
        {
            // Each failure closes the descriptor before throwing, since Dispose is never reached
            // for a failed constructor.
            Libc.Close(_fd);
            throw new InvalidOperationException($"ftruncate ist gescheitert (errno {Marshal.GetLastPInvokeError()}).");
        }

        // PROT_READ | PROT_WRITE, MAP_SHARED
        _speicher = Libc.Mmap(0, _laenge, 3, 1, _fd, 0);
        if (_speicher == Libc.MapFailed)
        {
            Libc.Close(_fd);
            throw new InvalidOperationException($"mmap ist gescheitert (errno {Marshal.GetLastPInvokeError()}).");
        }

        var wayland = verbindung.Kern;
        var pool = Wayland.Sende(
            verbindung.Shm,
            0,
            wayland.ShmPool,
            [WlArg.Zeiger(0), WlArg.Int(_fd), WlArg.Int((int)_laenge)]);
        Proxy = Wayland.Sende(
            pool,
            0,
            wayland.Buffer,
            [
                WlArg.Zeiger(0),
                WlArg.Int(0),
                WlArg.Int(breite),
                WlArg.Int(hoehe),
                WlArg.Int(breite * 4),
                WlArg.UInt(alpha ? FormatArgb8888 : FormatXrgb8888),
            ]);

        // Der wl_shm_pool wird nicht mehr gebraucht, sobald der wl_buffer gebaut ist.
        Wayland.SendeZerstoerend(pool, 1 /* destroy */);

        // The handle keeps this object reachable and gives the listener a stable pointer back to
        // it until Dispose frees it.
        _selbst = GCHandle.Alloc(this);
        Wayland.ProxyAddListener(Proxy, WaylandRueckrufe.Puffer, GCHandle.ToIntPtr(_selbst));

        // A new buffer holds no drawn content yet, so its whole area counts as damage for the
        // first fill.
        Schaden = new PixelRechteck(0, 0, breite, hoehe);
    }

    public nint Proxy { get; private set; }

    public int Breite { get; }
    public int Hoehe { get; }

    public bool Belegt { get; set; }

    /// <summary>
    /// Was diesem Stand noch fehlt — der ganze Stand, wo er neu gebaut wurde.
    /// </summary>
    public PixelRechteck Schaden { get; set; }

    /// <summary>Die Pixel des Standes — 32 Bit, in der Verteilung <c>0xAARRGGBB</c>.</summary>
    public Span<uint> Pixel => new((void*)_speicher, Breite * Hoehe);

    public void Freigegeben() => Belegt = false;

    /// <summary>Fuellt den Stand aus <paramref name="flaeche"/>.</summary>
    /// <remarks>
    /// Kopiert zuerst den Schaden, den dieser Stand noch schuldet, dann jedes Rechteck aus
    /// <paramref name="geaendert"/>; danach ist der Stand schuldenfrei.
    /// </remarks>
    public void Fuelle(PixelFlaeche flaeche, ReadOnlySpan<PixelRechteck> geaendert)
    {
        var pixel = Pixel;
        // Damage owed from earlier frames is copied first, because this buffer missed the frames
        // drawn while it was held.
        Pixelkopie.Kopiere(flaeche, Schaden, pixel, Breite, Hoehe, false);
        foreach (var r in geaendert)
        {
            Pixelkopie.Kopiere(flaeche, r, pixel, Breite, Hoehe, false);
        }
        // Cleared only after all copies, so a buffer that was never filled keeps owing its full
        // area.
        Schaden = default;
    }

    public void Dispose()
    {
        // A zero proxy marks the buffer as already disposed, so a second call does nothing.
        if (Proxy == 0) return;

        Wayland.SendeZerstoerend(Proxy, 0 /* destroy */);
        Proxy = 0;

        if (_selbst.IsAllocated)
        {
            _selbst.Free();
        }

        Libc.Munmap(_speicher, _laenge);
        Libc.Close(_fd);
    }
}
