using Wellavik.UI.Hosts.Linux;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Die Wahl zwischen Wayland und X11 und das Verbinden des gewählten Weges.</summary>
public class WahlTests
{
    [Theory]
    [InlineData(null, true, LinuxWeg.Wayland)]        // sway gibt Rahmen: Wayland schlägt X11
    [InlineData("X11", true, LinuxWeg.X11)]
    [InlineData(null, false, LinuxWeg.X11)]           // kein Compositor hinter WAYLAND_DISPLAY: X11
    public void Host_WaehltUndVerbindetDenWeg(string? backend, bool compositor, LinuxWeg erwartet)
    {
        // Without a compositor, WAYLAND_DISPLAY names a socket that does not exist, so Wayland
        // cannot connect and X11 must be used.
        var wayland = compositor ? Environment.GetEnvironmentVariable("TEST_WAYLAND_DISPLAY") : "wayland-fehlt";
        Assert.False(string.IsNullOrEmpty(wayland), "TEST_WAYLAND_DISPLAY fehlt (tests/run.sh).");
        // The overrides hold until disposal, and the backend variable carries the preference. The
        // session bus address is set to null.
        using var _ = new SchleifeUmgebung(("WAYLAND_DISPLAY", wayland), ("WELLAVIK_UI_BACKEND", backend),
            ("NO_AT_BRIDGE", "1"), ("DBUS_SESSION_BUS_ADDRESS", null));
        using var host = new LinuxHost();
        host.Starte(() => { }); // ohne Fenster endet die Schleife gleich
        Assert.Equal(erwartet, host.Weg);
    }

    /// <summary>
    /// Arguments are preference, Wayland present, server-side frames, X11 present. Per the rows,
    /// Wayland with frames wins, X11 beats frameless Wayland, and Keiner means nothing is
    /// available. Case does not matter, and an unusable preference falls back to the usual order.
    /// </summary>
    [Theory]
    [InlineData(null, true, true, true, LinuxWeg.Wayland)]
    [InlineData(null, true, false, true, LinuxWeg.X11)]
    [InlineData(null, true, false, false, LinuxWeg.Wayland)]  // ohne Rahmen nur als letzter Ausweg
    [InlineData(null, false, false, false, LinuxWeg.Keiner)]
    [InlineData("X11", true, true, true, LinuxWeg.X11)]
    [InlineData("x11", true, true, false, LinuxWeg.Wayland)]  // unerreichbare Vorgabe: die gewöhnliche Reihe
    [InlineData("Wayland", true, false, true, LinuxWeg.Wayland)]
    [InlineData("wayland", false, false, true, LinuxWeg.X11)]
    public void Wahl_WaehleWeg(string? vorgabe, bool wayland, bool rahmen, bool x11, LinuxWeg erwartet) =>
        Assert.Equal(erwartet, LinuxWahl.WaehleWeg(vorgabe, wayland, rahmen, x11));

    /// <summary>
    /// For example, the second row: Wayland loads without frames, so X11 is tried ("WX") and kept.
    /// With the preference "wayland", frameless Wayland is kept and X11 is never tried.
    /// </summary>
    [Theory]
    // Vorgabe, WAYLAND_DISPLAY, Wayland lädt, mit Rahmen, X11 lädt → Weg, geladen
    [InlineData(null, true, true, true, true, LinuxWeg.Wayland, "W")]
    [InlineData(null, true, true, false, true, LinuxWeg.X11, "WX")]
    [InlineData("wayland", true, true, false, true, LinuxWeg.Wayland, "W")]
    [InlineData("x11", true, true, true, true, LinuxWeg.X11, "X")]
    [InlineData(null, true, false, true, true, LinuxWeg.X11, "WX")]
    [InlineData(null, false, true, true, true, LinuxWeg.X11, "X")]
    public void Wahl_Verbinde_BehaeltNurDenGewaehltenWeg(string? vorgabe, bool waylandMoeglich, bool waylandLaedt, bool rahmen,
        bool x11Laedt, LinuxWeg erwartet, string geladen)
    {
        // versucht records which factories ran and in what order. w and x capture the created
        // connections for the identity and disposal checks.
        var versucht = "";
        WahlVerbindung? w = null, x = null;
        var (wayland, x11, weg) = LinuxWahl.Verbinde(vorgabe, waylandMoeglich, true,
            () => { versucht += "W"; return waylandLaedt ? w = new WahlVerbindung(rahmen) : throw new IOException("kein Socket"); },
            () => { versucht += "X"; return x11Laedt ? x = new WahlVerbindung(false) : throw new IOException("kein Display"); },
            v => v.Rahmen);
        Assert.Equal(erwartet, weg);
        Assert.Equal(geladen, versucht);
        Assert.Same(erwartet == LinuxWeg.Wayland ? w : null, wayland);
        Assert.Same(erwartet == LinuxWeg.X11 ? x : null, x11);
        // Die nicht gewählte Verbindung ist freigegeben, die gewählte nicht.
        Assert.Equal(w != null && wayland == null, w?.Frei ?? false);
        Assert.Equal(x != null && x11 == null, x?.Frei ?? false);
    }

    [Fact]
    public void Wahl_Verbinde_OhneWeg_NenntDieGruende()
    {
        // When both factories throw, no way is left, and the message must name each way together
        // with its exception type and message.
        var fehler = Assert.Throws<InvalidOperationException>(() => LinuxWahl.Verbinde<WahlVerbindung, WahlVerbindung>(null, true, true,
            () => throw new IOException("kein Socket"), () => throw new IOException("kein Display"), v => v.Rahmen));
        Assert.Contains("Wayland: IOException: kein Socket", fehler.Message);
        Assert.Contains("X11: IOException: kein Display", fehler.Message);
    }
}

/// <summary>
/// Test double: Rahmen is fixed by the constructor, and Frei becomes true once Dispose runs.
/// </summary>
internal sealed class WahlVerbindung(bool rahmen) : IDisposable
{
    public bool Rahmen => rahmen;
    public bool Frei { get; private set; }
    public void Dispose() => Frei = true;
}
