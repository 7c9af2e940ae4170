using Wellavik.UI.Hosts.Linux;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Hosts.Linux.Tests;

/// <summary>Das Ende der geteilten Schleife, wenn Arbeit des Dispatchers ihre Bedingung beendet.</summary>
public class SchleifeEndeTests
{
    [Fact]
    public void Laufe_schlaeft_nicht_mehr_in_poll_wenn_Arbeit_des_Dispatchers_die_Schleife_beendet()
    {
        // So schließt Arbeit das letzte Wayland-Fenster: sway schickt delete_id erst mit einem späteren Ereignis, nichts weckt poll.
        bool weiter = true;
        var faden = new Thread(() =>
        {
            using var dispatcher = Dispatcher.Erzeuge();
            using var warten = new LinuxWarten();
            using var schleife = new LinuxSchleife(warten);
            dispatcher.Post(DispatcherPrioritaet.Level1, () => weiter = false);
            schleife.Laufe(dispatcher, () => weiter);
        }) { IsBackground = true };
        faden.Start();
        Assert.True(faden.Join(5000), "Die Schleife schläft nach ihrem Ende weiter in poll.");
    }
}
