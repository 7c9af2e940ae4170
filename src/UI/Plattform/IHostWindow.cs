using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Ein Fenster des Betriebssystems, wie der Host es dem Toolkit gibt. Es gehört dem Thread, der es erzeugt hat.</summary>
public interface IHostWindow
{
    /// <summary>Pixel je Einheit.</summary>
    double Skalierung { get; }

    /// <summary>Die Größe des Inhalts in Einheiten.</summary>
    Size Groesse { get; }

    /// <summary>Der Zustand des Fensters.</summary>
    WindowState Zustand { get; }

    /// <summary>Tasten, Zeiger, Text und Ablagen.</summary>
    event Action<EingabeEreignis>? Eingabe;

    /// <summary>Änderungen von Größe, Maßstab, Zustand, Fokus und Lage, und das Schließen.</summary>
    event Action<FensterAenderung>? Geaendert;

    /// <summary>Die Zeit für ein neues Bild (Zeitpunkt in Millisekunden), nach <see cref="FordereBildAn"/>.</summary>
    event Action<long>? BildTakt;

    /// <summary>Der Benutzer will das Fenster schließen; <see cref="CancelEventArgs.Cancel"/> hält es offen.</summary>
    event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <summary>Zeigt das Fenster.</summary>
    void Zeige();

    /// <summary>Erbittet einen <see cref="BildTakt"/>.</summary>
    void FordereBildAn();

    /// <summary>Bringt die geänderten Bereiche der Fläche (in Pixeln) auf den Schirm.</summary>
    void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche);

    /// <summary>Setzt den Titel.</summary>
    void SetzeTitel(string titel);

    /// <summary>Erbittet eine Größe in Einheiten.</summary>
    void SetzeGroesse(Size groesse);

    /// <summary>Erbittet einen Zustand.</summary>
    void SetzeZustand(WindowState zustand);

    /// <summary>Macht das Fenster zum Unterfenster eines anderen.</summary>
    void SetzeBesitzer(IHostWindow besitzer);

    /// <summary>Sperrt die Eingabe (etwa während ein Dialog offen ist) oder gibt sie frei.</summary>
    void Sperre(bool gesperrt);
}
