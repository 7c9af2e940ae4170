using System.Runtime.Versioning;
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Hosts.Plattform;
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
        using var lauf = new WaylandLauf();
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
        using var zeiger = new WaylandZeiger();
        zeiger.Hinein(lauf, a, 256, 384);
        zeiger.Taste(0x110, true);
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
        zeiger.Taste(0x110, false);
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
