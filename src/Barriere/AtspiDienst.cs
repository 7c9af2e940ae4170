using System;
using System.Collections.Generic;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Linux.DBus;

namespace Wellavik.UI.Hosts.Linux.Barriere;

/// <summary>Der Anbieter der <c>org.a11y.atspi.*</c>-Schnittstellen – das, was der Screenreader (Orca) beim
/// A11y-Bus findet. Auf einem Arbeitsplatz ohne einen A11y-Dienst laeuft das hier nie an.
/// <para>Der A11y-Bus ist ein <i>zweiter</i> D-Bus neben dem Sitzungsbus; seine Adresse steht auf dem
/// Sitzungsbus (<c>org.a11y.Bus.GetAddress</c>) und springt an, wenn ein Hilfsmittel verlangt, dass die
/// Anwendung sich meldet (<c>org.a11y.Status</c>).</para></summary>
internal sealed class AtspiDienst : IDisposable
{
    /// <summary>Die Regel, mit der die Aenderungen an <c>org.a11y.Status</c> mitgelesen werden.</summary>
    private const string StatusRegel =
        "type='signal',interface='org.freedesktop.DBus.Properties',member='PropertiesChanged',path='/org/a11y/bus'";

    private readonly DBusVerbindung _sitzung;
    private readonly Func<string, DBusVerbindung?> _verbinde;
    private readonly Action<DBusVerbindung>? _schliesse;
    /// <summary>Die Sitzungsverbindung war schon angemeldet, also im Prozess geteilt: sie bleibt nach dem Dienst offen.</summary>
    private readonly bool _geteilt;

    private DBusVerbindung? _a11y;
    private bool _eingeschaltet;
    private bool _istAn;
    private bool _leserAn;
    private bool _adresseOffen;

    /// <summary>Die Objekte in den Baeumen, die Hilfsmittel ansehen. Sie bleiben liegen, solange niemand hinsieht.</summary>
    public AtspiObjekte Objekte { get; } = new();

    /// <summary>Der eine laufende A11y-Dienst dieses Prozesses.</summary>
    public static AtspiDienst? Aktuell { get; set; }

    /// <param name="sitzung">Die Verbindung zum Sitzungsbus.</param>
    /// <param name="verbinde">Oeffnet die Verbindung zum A11y-Bus an seiner Adresse; <c>null</c>, wenn das nicht geht.</param>
    /// <param name="schliesse">Wird gerufen, wenn eine Verbindung zum A11y-Bus aufgegeben wird oder verloren geht.</param>
    public AtspiDienst(DBusVerbindung sitzung, Func<string, DBusVerbindung?> verbinde, Action<DBusVerbindung>? schliesse = null)
    {
        _sitzung = sitzung;
        _verbinde = verbinde;
        _schliesse = schliesse;

        sitzung.Bereit += FrageStatus;
        sitzung.Signal += Statussignal;

        // A shared session connection may already be registered, so Bereit will not fire again;
        // the status is queried right away instead.
        _geteilt = sitzung.Name is not null;
        if (_geteilt) FrageStatus(); // im Prozess geteilt: die war schon vor uns da
    }

    /// <summary>Ob gerade ein Hilfsmittel zusieht.</summary>
    public bool Eingeschaltet => _eingeschaltet;

    /// <summary>Die eine A11y-Verbindung des Prozesses, die der <see cref="Objekte"/> anbietet – keine eigene.</summary>
    public DBusVerbindung? Barrierebus => _a11y;

    /// <summary>Der Baum ist da: er bekommt seine Objekte, und seine Ereignisse gehen an den A11y-Bus,
    /// solange jemand zusieht.</summary>
    public void Fuege(Barrierebaum baum, Func<double> skalierung, Func<(int X, int Y)>? ursprung)
    {
        // A tree added twice keeps its single receiver; without this check its events would be
        // sent twice.
        if (_empfaenger.ContainsKey(baum)) return;
        if (!Objekte.Fuege(baum, skalierung, ursprung)) return;

        var empfaenger = new BarriereEreignisse((stand, ereignisse) => Sende(stand, ereignisse));
        _empfaenger[baum] = empfaenger;
        baum.Ereignisse += empfaenger;

        // A tree added while a tool is watching but no bus is connected triggers a new connection
        // attempt.
        VersucheNeu();
    }

    public void Entferne(Barrierebaum baum)
    {
        if (!_empfaenger.Remove(baum, out var empfaenger)) return;
        baum.Ereignisse -= empfaenger;
        Objekte.Entferne(baum);
    }

    // ---- Einschalten -------------------------------------------------------------------------

    /// <summary>Etwas verlangt die Barriere: die zwei Eigenschaften abfragen, ihre Aenderungen mitlesen.
    /// Werden sie nach dem Verbinden noch gebraucht, schaltet die Antwort ein.</summary>
    private void FrageStatus()
    {
        var regel = new DBusSchreiber();
        regel.String(StatusRegel);
        // The match rule must be registered on the session bus, or the PropertiesChanged signals
        // for org.a11y.Status never reach Statussignal.
        _sitzung.Rufe("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "AddMatch", "s", regel);

        FrageEigenschaft("IsEnabled", wert => _istAn = wert);
        FrageEigenschaft("ScreenReaderEnabled", wert => _leserAn = wert);
    }

    private void FrageEigenschaft(string name, Action<bool> setze)
    {
        var leser = new DBusSchreiber();
        leser.String("org.a11y.Status");
        leser.String(name);
        _sitzung.Rufe("org.a11y.Bus", "/org/a11y/bus", "org.freedesktop.DBus.Properties", "Get", "ss", leser,
            antwort =>
            {
                if (antwort.Art != DBusArt.Antwort || antwort.Signatur != "v") return;
                var w = antwort.Leser();
                if (w.Signatur() != "b") return;
                setze(w.Bool());
                // Either property alone is enough to switch on; each reply re-evaluates with the
                // latest values of both.
                Schalte(_istAn || _leserAn);
            });
    }

    private void Statussignal(DBusNachricht n)
    {
        if (n.Pfad != "/org/a11y/bus" || n.Methode != "PropertiesChanged" || n.Signatur != "sa{sv}as") return;

        var r = n.Leser();
        if (r.String() != "org.a11y.Status") return;

        // The end of the a{sv} array; entries are read until the reader position reaches it,
        // unknown ones skipped by their signature.
        var ende = r.Feld(8);
        var gemeldet = false;
        while (r.Stelle < ende)
        {
            r.Struktur(); // der Eintrag: Name und Wert
            var name = r.String();
            var sig = r.Signatur();
            if (sig == "b" && name == "IsEnabled") { _istAn = r.Bool(); gemeldet = true; }
            else if (sig == "b" && name == "ScreenReaderEnabled") { _leserAn = r.Bool(); gemeldet = true; }
            else r.Ueberspringe(sig, 1);
        }
        // Only when one of the two known properties was in the signal; other changed properties
        // leave the state alone.
        if (gemeldet) Schalte(_istAn || _leserAn);
    }

    private void Schalte(bool an)
    {
        // If the state already matches, "an" still proceeds when no bus connection exists and no
        // address request is pending, so a lost or failed connection is retried; "aus" repeated
        // does nothing.
        if (an == _eingeschaltet)
            if (!an || _a11y is not null || _adresseOffen) return;

        _eingeschaltet = an;

        if (an)
        {
            VerbindeBarrierebus();
            return;
        }

        // Aus: die Schalter aus, der A11y-Bus zu. Die Baeume bleiben da; der Anbieter nicht.
        foreach (var baum in Objekte.Baeume)
            if (baum.IstAktiv) baum.Deaktiviere();

        // _a11y is cleared before Trenne so that the close notice from this bus is ignored by
        // Verloren.
        if (_a11y is { } bus) { _a11y = null; Trenne(bus); }
    }

    /// <summary>Verbindet mit dem A11y-Bus, wenn jemand zusieht, aber noch keine Verbindung da ist oder erfragt wird.</summary>
    public void VersucheNeu()
    {
        if (_eingeschaltet && _a11y is null && !_adresseOffen) VerbindeBarrierebus();
    }

    /// <summary>Die Adresse des A11y-Busses fragen und sich dort anmelden, nebenbei. Der Sitzungsbus antwortet
    /// erst spaeter; meldet er zuerst, dass nichts mehr von der Barriere verlangt wird, muss die Antwort
    /// wissen, dass hier schon niemand mehr will.</summary>
    private void VerbindeBarrierebus()
    {
        // Set before the request so VersucheNeu and Schalte do not ask for the address a second
        // time while the reply is pending.
        _adresseOffen = true;
        _sitzung.Rufe("org.a11y.Bus", "/org/a11y/bus", "org.a11y.Bus", "GetAddress", "", null,
            antwort =>
            {
                // Cleared on every reply, including errors, so a later VersucheNeu can ask again.
                _adresseOffen = false;
                if (antwort.Art != DBusArt.Antwort || antwort.Signatur != "s") return;
                // The reply may arrive after the status switched off or after another request
                // already connected; connecting then would open a bus nobody wants or a second
                // one.
                if (!_eingeschaltet || _a11y is not null) return; // schon nicht mehr gebraucht, oder jemand anders hat sich gemeldet

                var adresse = antwort.Leser().String();
                var bus = _verbinde(adresse);
                if (bus is null) return; // den A11y-Bus gibt's nicht oder ihn will keiner: nichts zu melden
                _a11y = bus;

                bus.Bereit += Einbetten;
                bus.Aufruf += Aufruf;
                bus.Zugemacht += () => Verloren(bus);
            });
    }

    /// <summary>Der A11y-Bus ist zu. Die Objekte bleiben bei den Baeumen; wer wieder zusieht, meldet sich neu.</summary>
    private void Verloren(DBusVerbindung bus)
    {
        // Trenne clears _a11y before disposing, so a close reported for a bus we dropped ourselves
        // finds a different reference and is ignored here.
        if (!ReferenceEquals(_a11y, bus)) return; // das haben wir selbst gerade zugemacht
        _a11y = null;
        foreach (var baum in Objekte.Baeume)
            if (baum.IstAktiv) baum.Deaktiviere();
        _schliesse?.Invoke(bus);
    }

    private void Trenne(DBusVerbindung bus)
    {
        // Unembed is only sent while the connection is open and has a bus name; the callback and
        // Dispose run in either case.
        if (bus.Name is { } name && !bus.Geschlossen)
        {
            var leser = new DBusSchreiber();
            leser.Referenz(name, "/org/a11y/atspi/accessible/root");
            bus.Rufe("org.a11y.atspi.Registry", "/org/a11y/atspi/accessible/root", "org.a11y.atspi.Socket", "Unembed", "(so)", leser);
        }
        _schliesse?.Invoke(bus);
        bus.Dispose();
    }

    /// <summary>Der A11y-Bus hat das Anmelden angenommen: die Wurzel beim Registry-Daemon einbetten
    /// (<c>Embed</c>) und die Referenz auf die Eltern merken, die er zurueckgibt.</summary>
    private void Einbetten()
    {
        var bus = _a11y?.Name;
        if (bus is null) return;

        // The bus name must be set before Embed, since the root reference and later event
        // references use it.
        Objekte.Bus = bus;

        var leser = new DBusSchreiber();
        leser.Referenz(bus, "/org/a11y/atspi/accessible/root");
        _a11y!.Rufe("org.a11y.atspi.Registry", "/org/a11y/atspi/accessible/root", "org.a11y.atspi.Socket", "Embed", "(so)", leser,
            antwort =>
            {
                if (antwort.Art != DBusArt.Antwort || antwort.Signatur != "(so)") return;
                var k = antwort.Leser();
                k.Struktur();
                Objekte.Eltern = (k.String(), k.String());
            });
    }

    private void Aufruf(DBusNachricht n)
    {
        var bus = _a11y;
        if (bus is null) return;
        // Paths the objects do not know get an UnknownObject error so the caller does not wait for
        // a reply.
        if (!Objekte.Beantworte(n, bus))
            bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownObject", "Unbekanntes Objekt: " + n.Pfad);
    }

    // ---- Die Ereignisse im Baum --------------------------------------------------------------

    private readonly Dictionary<Barrierebaum, BarriereEreignisse> _empfaenger = new();

    private void Sende(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        var bus = _a11y;
        if (bus is null) return;

        // The list and body writer are reused on every call to avoid allocations; Sende must
        // therefore not be re-entered.
        _signale.Clear();
        foreach (var e in ereignisse)
            AtspiUebersetzung.Signale(stand, e, _signale);

        foreach (var (quelle, pfad, schnittstelle, art, die, von, text) in _signale)
        {
            var k = _rumpf;
            k.Leere();
            k.String(art);
            k.Int32(die);
            // For ChildrenChanged the second integer is always 0; the child appears instead as an
            // object reference in the variant, falling back to the source when von is 0.
            k.Int32(schnittstelle == "ChildrenChanged" ? 0 : von);
            if (schnittstelle == "ChildrenChanged")
                k.VarianteReferenz(Objekte.Bus!, AtspiUebersetzung.Pfad(von != 0 ? von : quelle));
            else if (text is not null) k.VarianteString(text);
            else k.VarianteInt32(0);
            // An empty a{sv} array for the properties part of the signal body, matching the
            // signature "siiva{sv}".
            k.BeendeFeld(k.BeginneFeld(8));

            bus.SendeSignal(AtspiUebersetzung.Pfad(quelle), pfad, schnittstelle, "siiva{sv}", k);
        }
    }

    private readonly DBusSchreiber _rumpf = new();
    private readonly List<(int, string, string, string, int, int, string?)> _signale = new();

    public void Dispose()
    {
        foreach (var (baum, empfaenger) in _empfaenger) baum.Ereignisse -= empfaenger;
        _empfaenger.Clear();
        // The A11y bus is disconnected before the session connection is let go; a shared one stays
        // open for its other users.
        if (_a11y is { } bus) { _a11y = null; Trenne(bus); }
        _sitzung.Bereit -= FrageStatus;
        _sitzung.Signal -= Statussignal;
        if (!_geteilt) _sitzung.Dispose();
        if (ReferenceEquals(Aktuell, this)) Aktuell = null;
    }
}
