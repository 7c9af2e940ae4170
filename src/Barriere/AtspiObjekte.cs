/*
 * Answers AT-SPI method calls that arrive over D-Bus for objects of this process, using the
 * rendered node trees of the offered windows. Beantworte turns the object path into a node id and
 * checks the call signature against Erwartet. It then hands the call to Anwendung for the
 * invisible application root, or, once Finde has located the node across all windows, to Knoten,
 * which hands table calls on to Tabelle. Each answer is built in one shared writer that Rumpf
 * clears first, so a reply must be finished and sent before the next one begins. Windows stay in
 * the order Fuege added them, which sets the child order of the application root, and lookups
 * activate inactive trees as they go.
 */
using System.Text;
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Linux.DBus;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux.Barriere;

/// <summary>Beantwortet den Methodenaufruf auf einem Zugänglichkeitsobjekt anhand des
/// gerenderten Knotenbaums. Die Fenster gelten als Geschwister unter einer unsichtbaren Anwendung,
/// die Elementpfade kommen von <see cref="AtspiUebersetzung"/>, und die Geometrie richtet sich
/// nach dem gewünschten Koordinatentyp.</summary>
internal sealed class AtspiObjekte
{
    /// <summary>Die Fenster mit ihrer Skalierung und ihrem Ursprung auf dem Bildschirm.</summary>
    private readonly List<(Barrierebaum Baum, Func<double> Skalierung, Func<(int X, int Y)> Ursprung)> _fenster = new();

    /// <summary>Obergrenze der Fenster, die als Wurzel gelistet und angeboten werden, damit ein
    /// Ablauf, der laufend neue Fenster anlegt, keinen Speicher füllt.</summary>
    public const int MaxFenster = 64;

    /// <summary>
    /// One writer is reused for every reply. Rumpf empties it at the start of each answer, so the
    /// bytes of an answer are valid only until the next call to Rumpf.
    /// </summary>
    private readonly DBusSchreiber _rumpf = new();
    /// <summary>
    /// Set by the first refused window and never cleared, not even by Entferne, so the overflow is
    /// reported at most once in the lifetime of this object.
    /// </summary>
    private bool _zuvielGemeldet;

    /// <summary>Der Name des Prozesses am Bus.</summary>
    public string Bus { get; set; } = "";

    /// <summary>Der Elternverweis der Anwendung am Bus; ohne Vorgabe zeigt er auf das
    /// Nullobjekt.</summary>
    public (string Empfänger, string Pfad) Eltern { get; set; } = ("", "/org/a11y/atspi/null");

    /// <summary>Die Kennung, die der Anwendung am Bus zugewiesen wird.</summary>
    public int AnwendungsId { get; private set; }

    /// <summary>Der Name der Anwendung im Baum der Zugänglichkeitsanwendung.</summary>
    public string AnwendungsName { get; set; } = "Wellavik.UI";

    /// <summary>
    /// Legt das angebotene Fenster unter der unsichtbaren Anwendung ab.
    /// </summary>
    /// <returns>Ob das Fenster angeboten wird; über der Grenze von <see cref="MaxFenster"/>
    /// wird es übergangen, und das wird einmal gemeldet.</returns>
    public bool Fuege(Barrierebaum baum, Func<double> skalierung,
        Func<(int X, int Y)> ursprung)
    {
        // The limit is checked before adding. With 64 windows already listed, the 65th and every
        // later one is refused until Entferne frees a slot.
        if (_fenster.Count >= MaxFenster)
        {
            if (!_zuvielGemeldet)
            {
                // The flag is set before the report is made, so a further Fuege during or after
                // the report does not report again.
                _zuvielGemeldet = true;
                global::Wellavik.UI.Anwendung.MeldeAusnahme(new InvalidOperationException(
                    $"Mehr als {MaxFenster} Fenster für AT-SPI; weitere werden übergangen."));
            }
            // A refused window is not stored, so it never appears as a child of the application
            // root, and Finde never finds its node ids.
            return false;
        }
        // The window is appended, so the order of this list sets the order of the window roots
        // under the application root.
        _fenster.Add((baum, skalierung, ursprung));
        return true;
    }

    /// <summary>
    /// Entfernt das angebotene Fenster.
    /// </summary>
    public void Entferne(Barrierebaum baum) =>
        _fenster.RemoveAll(f => f.Baum == baum);

    /// <summary>Die Bäume der angebotenen Fenster.</summary>
    public IEnumerable<Barrierebaum> Baeume
    {
        // Yields lazily from the live list. If Fuege or Entferne changes the windows while a
        // caller is still enumerating, the List enumerator throws.
        get { foreach (var f in _fenster) yield return f.Baum; }
    }

    /// <summary>
    /// Bedient eine eingehende Nachricht an ein Objekt des Prozesses.
    /// </summary>
    /// <returns>Ob die Nachricht an ein Zugänglichkeitsobjekt des Prozesses gerichtet war.</returns>
    public bool Beantworte(DBusNachricht n, DBusVerbindung bus)
    {
        // The path becomes a node id. 0 means the path belongs to no object here, -1 means the
        // invisible application root, and any other value is a node in one of the window trees.
        int id = AtspiUebersetzung.Kennung(n.Pfad);
        if (id == 0) return false;                                // nicht unser Fenster
        try
        {
            // The signature check runs before any dispatch. Erwartet returns null for calls it
            // does not list; those skip the check and are left to the handlers, which answer
            // unknown methods with UnknownMethod. Example: GetChildAtIndex sent with signature "u"
            // instead of "i" gets InvalidArgs and never reaches Anwendung or Knoten.
            if (Erwartet(n.Schnittstelle, n.Methode) is { } was && n.Signatur != was)
            {
                bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs",
                    $"{n.Schnittstelle}.{n.Methode} erwartet „{was}“, bekam „{n.Signatur}“.");
                return true;
            }

            // The application root has no node in any tree, so it is answered here before Finde
            // searches the windows.
            if (id == -1)
                return Anwendung(n, bus);

            // If no window holds the id, the short-circuit && skips Knoten and Beantworte returns
            // false, so the message counts as not handled even though Kennung accepted the path.
            return Finde(id, out var knoten, out var stand, out var fenster)
                && Knoten(n, bus, knoten, stand, fenster);
        }
        catch (DBusFormatException e)
        {
            // Malformed arguments found while reading the body become InvalidArgs, and the message
            // still counts as handled.
            bus.Fehler(n, "org.freedesktop.DBus.Error.InvalidArgs", e.Message);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or OverflowException or InvalidOperationException)
        {
            // Only these three exception types become a Failed reply; any other exception leaves
            // Beantworte and reaches its caller.
            bus.Fehler(n, "org.freedesktop.DBus.Error.Failed", e.Message);
            return true;
        }
    }

    /// <summary>
    /// Die Signatur, die eine Methode der Schnittstelle erwartet.
    /// </summary>
    /// <returns>Die erwartete Signatur, oder null, wo sie nicht geprüft wird.</returns>
    private static string? Erwartet(string schnittstelle, string methode) => schnittstelle switch
    {
        "org.a11y.atspi.Accessible" => methode switch
        {
            "GetChildAtIndex" => "i",
            "GetChildren" or "GetRoleName" or "GetIndexInParent" or "GetRole"
                or "GetLocalizedRoleName" or "GetState" or "GetAttributes" or "GetInterfaces"
                or "GetRelationSet" or "GetApplication" => "",
            _ => null,
        },
        "org.freedesktop.DBus.Properties" => methode switch
        {
            "Get" => "ss",
            "Set" => "ssv",
            "GetAll" => "s",
            _ => null,
        },
        "org.a11y.atspi.Component" => methode switch
        {
            "GetExtents" or "GetPosition" or "ScrollTo" => "u",
            "Contains" or "GetAccessibleAtPoint" => "iiu",
            "GetLayer" or "GetAlpha" or "GetSize" or "GetMDIZOrder" or "GrabFocus" => "",
            _ => null,
        },
        "org.a11y.atspi.Action" => methode switch
        {
            "GetNActions" or "GetActions" => "",
            "GetName" or "GetLocalizedName" or "GetDescription" or "GetKeyBinding" or "DoAction" => "i",
            _ => null,
        },
        "org.a11y.atspi.Text" => methode switch
        {
            "GetText" => "ii",
            "GetCharacterAtOffset" or "SetCaretOffset" or "GetSelection" or "RemoveSelection" => "i",
            "GetNSelections" => "",
            "AddSelection" => "ii",
            "SetSelection" => "iii",
            "GetTextAtOffset" or "GetCharacterExtents" or "GetTextBeforeOffset" or "GetStringAtOffset"
                or "GetTextAfterOffset" => "iu",
            _ => null,
        },
        "org.a11y.atspi.EditableText" => methode switch
        {
            "SetTextContents" => "s",
            _ => null,
        },
        "org.a11y.atspi.Selection" => methode switch
        {
            "GetSelectedChild" or "SelectChild" or "DeselectChild" or "IsChildSelected"
                or "DeselectSelectedChild" => "i",
            "ClearSelection" or "SelectAll" => "",
            _ => null,
        },
        "org.a11y.atspi.Table" => methode switch
        {
            "GetAccessibleAt" or "GetIndexAt" or "IsSelected" or "GetRowExtentAt"
                or "GetColumnExtentAt" => "ii",
            "GetRowDescription" or "GetRowAtIndex" or "IsRowSelected" or "GetColumnAtIndex"
                or "IsColumnSelected" or "GetColumnDescription" or "GetRowHeader"
                or "RemoveRowSelection" or "AddColumnSelection" => "i",
            "GetSelectedRows" or "GetSelectedColumns" => "",
            "GetColumnHeader" or "AddRowSelection" or "RemoveColumnSelection" => "i",
            "GetRowColumnExtentsAtIndex" => "i",
            _ => null,
        },
        "org.a11y.atspi.TableCell" => methode switch
        {
            "GetRowColumnSpan" or "GetColumnHeaderCells" or "GetRowHeaderCells" => "",
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Searches the windows in list order and takes the first tree whose current state holds the
    /// id. It gives back the node, that state and the window entry, whose scale and origin the
    /// geometry code needs. A tree that is inactive is activated on the way, so a lookup can change
    /// tree state; a tree that still has no state afterwards is skipped.
    /// </summary>
    private bool Finde(int id, out BarriereKnoten knoten, out BarriereStand stand,
        out (Barrierebaum Baum, Func<double> Skalierung, Func<(int X, int Y)> Ursprung) fenster)
    {
        foreach (var gebunden in _fenster)
        {
            if (!gebunden.Baum.IstAktiv) gebunden.Baum.Aktiviere();
            if (gebunden.Baum.Stand is not { } s) continue;
            if (s.Knoten(id) is { } k)
            {
                knoten = k; stand = s; fenster = gebunden;
                return true;
            }
        }
        // On a miss the out values are null or default, so callers must check the return value
        // before using them.
        knoten = null!; stand = null!; fenster = default;
        return false;
    }

    // ── Die unsichtbare Anwendung oben ──────────────────────────────────────

    private bool Anwendung(DBusNachricht n, DBusVerbindung bus)
    {
        // Clears the shared writer, so any reply written into it before is gone from here on.
        var w = Rumpf();
        switch (n.Schnittstelle)
        {
            case "org.a11y.atspi.Accessible":
                switch (n.Methode)
                {
                    case "GetChildAtIndex":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        var wurzeln = Fensterwurzeln();
                        // The unsigned compare rejects negative indices and indices past the end
                        // in one test, since -1 becomes a huge uint. Out of range gives the null
                        // object reference rather than an error. The index counts only windows
                        // that have a state, because Fensterwurzeln skips the others.
                        if ((uint)i < (uint)wurzeln.Count)
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(wurzeln[i]));
                        else
                            w.Referenz("", "/org/a11y/atspi/null");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    }
                    case "GetChildren":
                    {
                        // In the D-Bus wire format, arrays of structs align their elements to 8
                        // bytes, hence the 8 passed to BeginneFeld.
                        var feld = w.BeginneFeld(8);
                        foreach (int id in Fensterwurzeln())
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(id));
                        w.BeendeFeld(feld);
                        bus.Antworte(n, "a(so)", w);
                        return true;
                    }
                    // The application root reports -1 as its own index in a parent.
                    case "GetIndexInParent":
                        w.Int32(-1);
                        bus.Antworte(n, "i", w);
                        return true;
                    case "GetRole":
                        w.UInt32(75u);
                        bus.Antworte(n, "u", w);
                        return true;
                    case "GetRoleName" or "GetLocalizedRoleName":
                        w.String("application");
                        bus.Antworte(n, "s", w);
                        return true;
                    case "GetState":
                        // The application root reports an empty state: both words of the state set
                        // are zero.
                        Zustand(w, 0u, 0u);
                        bus.Antworte(n, "au", w);
                        return true;
                    case "GetAttributes":
                        Woerter(w, [("toolkit", "Wellavik.UI")]);
                        bus.Antworte(n, "a{ss}", w);
                        return true;
                    case "GetRelationSet":
                        // An empty relation set is an array that is opened and closed with nothing
                        // in between.
                        w.BeendeFeld(w.BeginneFeld(8));
                        bus.Antworte(n, "a(ua(so))", w);
                        return true;
                    case "GetApplication":
                        // The fixed root path under this bus name is the same path that window
                        // roots give as their parent.
                        w.Referenz(Bus, "/org/a11y/atspi/accessible/root");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    case "GetInterfaces":
                        Texte(w, ["org.a11y.atspi.Accessible",
                                  "org.a11y.atspi.Application"]);
                        bus.Antworte(n, "as", w);
                        return true;
                }
                break;
            case "org.freedesktop.DBus.Properties":
                switch (n.Methode)
                {
                    case "Get":
                    {
                        var r = n.Leser();
                        string schnittstelle = r.String(), eigenschaft = r.String();
                        // An unknown interface or property is answered as UnknownMethod, and the
                        // error text names the property.
                        if (!AnwendungsEigenschaft(w, schnittstelle, eigenschaft))
                            return Fehler(n, bus, eigenschaft);
                        bus.Antworte(n, "v", w);
                        return true;
                    }
                    case "Set":
                    {
                        var r = n.Leser();
                        string schnittstelle = r.String(), eigenschaft = r.String();
                        // Only an Id of D-Bus type int32 on the Application interface is stored.
                        // Any other property or type is read no further and is still acknowledged.
                        if (schnittstelle == "org.a11y.atspi.Application"
                            && eigenschaft == "Id" && r.Signatur() == "i")
                            AnwendungsId = r.Int32();
                        // The reply has no body and is sent even when nothing was stored.
                        bus.Antworte(n, "", null);
                        return true;
                    }
                    case "GetAll":
                    {
                        var feld = w.BeginneFeld(8);
                        // The interface argument is not read, so the same seven entries come back
                        // whatever interface is asked for. Each name is one that
                        // AnwendungsEigenschaft answers, so every key gets a value.
                        foreach (string eigenschaft in
                                 new[] { "Name", "Description", "ChildCount", "ToolkitName",
                                         "Version", "AtspiVersion", "Id" })
                        {
                            w.Struktur();
                            w.String(eigenschaft);
                            // Four names go to the Application interface and the rest to
                            // Accessible, matching the two branches of AnwendungsEigenschaft.
                            AnwendungsEigenschaft(w,
                                eigenschaft is "ToolkitName" or "Version" or "AtspiVersion" or "Id"
                                    ? "org.a11y.atspi.Application"
                                    : "org.a11y.atspi.Accessible",
                                eigenschaft);
                        }
                        w.BeendeFeld(feld);
                        bus.Antworte(n, "a{sv}", w);
                        return true;
                    }
                }
                break;
        }
        // Reached for any interface or method the root does not handle; the error text names the
        // method.
        return Fehler(n, bus, n.Methode);
    }

    /// <summary>
    /// Schreibt die Wertvariante der Eigenschaft.
    /// </summary>
    /// <returns>Ob es die Eigenschaft der Schnittstelle gibt.</returns>
    private bool AnwendungsEigenschaft(DBusSchreiber w, string schnittstelle, string name)
    {
        // Writes the value as a variant and reports whether the pair of interface and name is
        // known. On false nothing has been written, so Get can send its error with a clean writer.
        switch (schnittstelle)
        {
            case "org.a11y.atspi.Accessible":
                switch (name)
                {
                    case "Name":
                        w.VarianteString(AnwendungsName);
                        return true;
                    case "Description" or "HelpText" or "Locale" or "AccessibleId":
                        w.VarianteString("");
                        return true;
                    case "ChildCount":
                        // The child count is computed from Fensterwurzeln each time, so it agrees
                        // with GetChildren and can activate trees as a side effect.
                        w.VarianteInt32(Fensterwurzeln().Count);
                        return true;
                    case "Parent":
                        w.VarianteReferenz(Eltern.Empfänger, Eltern.Pfad);
                        return true;
                }
                break;
            case "org.a11y.atspi.Application":
                switch (name)
                {
                    case "ToolkitName":
                        w.VarianteString("Wellavik.UI");
                        return true;
                    case "Version":
                        w.VarianteString("0.1");
                        return true;
                    case "AtspiVersion":
                        w.VarianteString("2.1");
                        return true;
                    case "Id":
                        w.VarianteInt32(AnwendungsId);
                        return true;
                }
                break;
        }
        return false;
    }

    /// <summary>Die Wurzeln der angebotenen Fenster am Bus, das erste zuerst.</summary>
    private List<int> Fensterwurzeln()
    {
        // The capacity is the window count, the most roots there can be. Windows without a state
        // add nothing, so the list can be shorter.
        var wurzeln = new List<int>(_fenster.Count);
        foreach (var gebunden in _fenster)
        {
            // Inactive trees are activated first, so a freshly added window has a state whose root
            // can be listed.
            if (!gebunden.Baum.IstAktiv) gebunden.Baum.Aktiviere();
            if (gebunden.Baum.Stand is { } stand) wurzeln.Add(stand.Wurzel.Id);
        }
        return wurzeln;
    }

    // ── Knoten des Fensterbaums ─────────────────────────────────────────────

    private bool Knoten(DBusNachricht n, DBusVerbindung bus, BarriereKnoten k,
        BarriereStand stand, (Barrierebaum Baum, Func<double> Skalierung, Func<(int X, int Y)> Ursprung) fenster)
    {
        var w = Rumpf();
        // A node is the window root when its id equals the root id of its state. The parent of a
        // window root is the application, not a node, which changes the answers for
        // GetIndexInParent and Parent.
        bool wurzel = k.Id == stand.Wurzel.Id;
        var baum = fenster.Baum;

        // Table and TableCell calls go to Tabelle before the main switch, which has no cases for
        // them.
        if (n.Schnittstelle is "org.a11y.atspi.Table" or "org.a11y.atspi.TableCell")
            return Tabelle(n, bus, w, k, stand, baum);

        switch (n.Schnittstelle)
        {
            case "org.a11y.atspi.Accessible":
                switch (n.Methode)
                {
                    case "GetChildAtIndex":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        // The same unsigned range test as at the application root applies here;
                        // out of range gives the null object reference.
                        if ((uint)i < (uint)k.Kinder.Length)
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(k.Kinder[i]));
                        else
                            w.Referenz("", "/org/a11y/atspi/null");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    }
                    case "GetChildren":
                    {
                        var feld = w.BeginneFeld(8);
                        foreach (int kind in k.Kinder)
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(kind));
                        w.BeendeFeld(feld);
                        bus.Antworte(n, "a(so)", w);
                        return true;
                    }
                    case "GetIndexInParent":
                        // A window root reports its position among the window roots. Any other
                        // node reports its position among its parent's children, or -1 if the
                        // parent is not in this state. Example: with two windows, the root of the
                        // second answers 1.
                        w.Int32(wurzel
                            ? Fensterwurzeln().IndexOf(k.Id)
                            : stand.Knoten(k.ElternId) is { } eltern
                                ? eltern.Kinder.IndexOf(k.Id)
                                : -1);
                        bus.Antworte(n, "i", w);
                        return true;
                    case "GetRole":
                        w.UInt32(AtspiUebersetzung.Rolle(k));
                        bus.Antworte(n, "u", w);
                        return true;
                    case "GetRoleName" or "GetLocalizedRoleName":
                        w.String(AtspiUebersetzung.Rollenname(AtspiUebersetzung.Rolle(k)));
                        bus.Antworte(n, "s", w);
                        return true;
                    case "GetState":
                    {
                        // The focus flag compares the state's focus id with this node, so only the
                        // focused node reports as focused.
                        var (a, b) = AtspiUebersetzung.Zustand(k, stand.FokusId == k.Id);
                        Zustand(w, a, b);
                        bus.Antworte(n, "au", w);
                        return true;
                    }
                    case "GetAttributes":
                        Woerter(w, AtspiUebersetzung.Attribute(k));
                        bus.Antworte(n, "a{ss}", w);
                        return true;
                    case "GetRelationSet":
                        w.BeendeFeld(w.BeginneFeld(8));
                        bus.Antworte(n, "a(ua(so))", w);
                        return true;
                    case "GetApplication":
                        w.Referenz(Bus, "/org/a11y/atspi/accessible/root");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    case "GetInterfaces":
                        Texte(w, AtspiUebersetzung.Schnittstellen(k));
                        bus.Antworte(n, "as", w);
                        return true;
                }
                break;
            case "org.a11y.atspi.Component":
                switch (n.Methode)
                {
                    case "GetExtents":
                    {
                        var r = n.Leser();
                        // The extents are the node rectangle converted with the window's current
                        // scale, the requested coordinate type, the window origin and the parent's
                        // rectangle.
                        var (x, y, breite, höhe) = Ausdehnung(k, stand, fenster, r.UInt32());
                        w.Struktur(); w.Int32(x); w.Int32(y); w.Int32(breite); w.Int32(höhe);
                        bus.Antworte(n, "(iiii)", w);
                        return true;
                    }
                    case "GetPosition":
                    {
                        var r = n.Leser();
                        var (x, y, _, _) = Ausdehnung(k, stand, fenster, r.UInt32());
                        w.Int32(x); w.Int32(y);
                        bus.Antworte(n, "ii", w);
                        return true;
                    }
                    case "GetSize":
                    {
                        // GetSize takes no argument, so a fixed coordinate type of 1 is passed and
                        // only width and height are used.
                        var (_, _, breite, höhe) = Ausdehnung(k, stand, fenster, 1u);
                        w.Int32(breite); w.Int32(höhe);
                        bus.Antworte(n, "ii", w);
                        return true;
                    }
                    case "Contains":
                    {
                        var r = n.Leser();
                        // The point is brought into tree units before it is tested against the
                        // node rectangle. C# evaluates arguments left to right, which keeps the
                        // reads in the order x, y, type of the iiu signature.
                        var punkt = Einheiten(r.Int32(), r.Int32(), r.UInt32(), fenster);
                        w.Bool(k.Rechteck.Contains(punkt));
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                    case "GetAccessibleAtPoint":
                    {
                        var r = n.Leser();
                        var punkt = Einheiten(r.Int32(), r.Int32(), r.UInt32(), fenster);
                        // Finds the deepest node under the point, starting from this node. A point
                        // outside this node gives the null object reference.
                        if (Treffer(stand, k, punkt) is { } gefunden)
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(gefunden.Id));
                        else
                            w.Referenz("", "/org/a11y/atspi/null");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    }
                    case "GetLayer":
                        w.UInt32(3u);
                        bus.Antworte(n, "u", w);
                        return true;
                    case "GetMDIZOrder":
                        w.Int16(0);
                        bus.Antworte(n, "n", w);
                        return true;
                    case "GetAlpha":
                        w.Double(1.0);
                        bus.Antworte(n, "d", w);
                        return true;
                    case "GrabFocus":
                        // GrabFocus and ScrollTo hand the work to the tree and reply with whether
                        // the action was carried out.
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.Fokussieren));
                        bus.Antworte(n, "b", w);
                        return true;
                    case "ScrollTo":
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.Einblenden));
                        bus.Antworte(n, "b", w);
                        return true;
                }
                break;
            case "org.a11y.atspi.Action":
                switch (n.Methode)
                {
                    case "GetNActions":
                        w.Int32(AtspiUebersetzung.Aktionen(k).Count);
                        bus.Antworte(n, "i", w);
                        return true;
                    case "GetName" or "GetLocalizedName" or "GetDescription" or "GetKeyBinding":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        var aktionen = AtspiUebersetzung.Aktionen(k);
                        // Name, localized name and description all return the action name. Key
                        // bindings are always empty, and an index out of range gives an empty
                        // string rather than an error.
                        w.String(n.Methode == "GetKeyBinding" || (uint)i >= (uint)aktionen.Count
                            ? "" : aktionen[i].Name);
                        bus.Antworte(n, "s", w);
                        return true;
                    }
                    case "GetActions":
                    {
                        // Each entry is a triple: the name fills the first two fields and the
                        // third stays empty.
                        var feld = w.BeginneFeld(8);
                        foreach (var (name, _) in AtspiUebersetzung.Aktionen(k))
                        {
                            w.Struktur(); w.String(name); w.String(name); w.String("");
                        }
                        w.BeendeFeld(feld);
                        bus.Antworte(n, "a(sss)", w);
                        return true;
                    }
                    case "DoAction":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        var aktionen = AtspiUebersetzung.Aktionen(k);
                        // The range test comes first, so an out-of-range index answers false
                        // without touching the tree.
                        w.Bool((uint)i < (uint)aktionen.Count && baum.FuehreAus(k.Id, aktionen[i].Aktion));
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                }
                break;
            case "org.a11y.atspi.Text":
                switch (n.Methode)
                {
                    case "GetText":
                    {
                        var r = n.Leser();
                        int anfang = r.Int32(), ende = r.Int32();
                        w.String(Ausschnitt(k, anfang, ende));
                        bus.Antworte(n, "s", w);
                        return true;
                    }
                    case "GetCharacterAtOffset":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        string t = Text(k);
                        // A negative offset is mapped to the text length, which the next line
                        // answers with 0. Any other offset is converted from code points to a
                        // UTF-16 index.
                        int u = i < 0 ? t.Length : AtspiUebersetzung.ZuUtf16(t, i);
                        // At or past the end the answer is 0. Inside the text, a surrogate pair
                        // yields its full code point through Rune.TryGetRuneAt; where no valid
                        // rune starts at that index, the bare UTF-16 unit is returned.
                        w.Int32(u >= t.Length ? 0 : Rune.TryGetRuneAt(t, u, out var zeichen) ? zeichen.Value : t[u]);
                        bus.Antworte(n, "i", w);
                        return true;
                    }
                    case "SetCaretOffset":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        string t = Text(k);
                        // A negative offset is clamped to 0. The caret is moved by setting a text
                        // selection at the converted position.
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.SetzeTextAuswahl, AtspiUebersetzung.ZuUtf16(t, Math.Max(0, i))));
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                    case "GetNSelections":
                        // At most one selection is reported: 1 when the selection has a length,
                        // otherwise 0.
                        w.Int32(k.Text.AuswahlLaenge > 0 ? 1 : 0);
                        bus.Antworte(n, "i", w);
                        return true;
                    case "GetSelection":
                    {
                        string t = Text(k);
                        // The end is added in long, so a start near int.MaxValue plus a length
                        // cannot overflow. Example: start 10 and length 5 give 10 and 15 in UTF-16
                        // units, and both are then converted to code point offsets.
                        long anfang = k.Text.AuswahlAnfang, ende = anfang + k.Text.AuswahlLaenge;
                        w.Int32(AtspiUebersetzung.ZuUnicode(t, k.Text.AuswahlAnfang));
                        // Clamping to int.MaxValue before the cast keeps the narrowing from
                        // wrapping to a negative number.
                        w.Int32(AtspiUebersetzung.ZuUnicode(t, (int)Math.Min(ende, int.MaxValue)));
                        bus.Antworte(n, "ii", w);
                        return true;
                    }
                    case "SetSelection" or "AddSelection":
                    {
                        var r = n.Leser();
                        if (n.Methode == "SetSelection") r.Int32(); // die Nummer der Auswahl
                        int anfang = r.Int32(), ende = r.Int32();
                        string t = Text(k);
                        // Both ends are clamped to 0 and converted to UTF-16 indices before the
                        // range is built.
                        int von = AtspiUebersetzung.ZuUtf16(t, Math.Max(0, anfang));
                        int bis = AtspiUebersetzung.ZuUtf16(t, Math.Max(0, ende));
                        // The range is normalized, so a backward selection works too. Example:
                        // ends that convert to 5 and 2 give start 2 and length 3.
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.SetzeTextAuswahl, Math.Min(von, bis), Math.Abs(bis - von)));
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                    case "RemoveSelection":
                        // Removing a selection sets the selection at the current caret and passes
                        // no length.
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.SetzeTextAuswahl, k.Text.Caret));
                        bus.Antworte(n, "b", w);
                        return true;
                    case "GetCharacterExtents":
                    {
                        var r = n.Leser();
                        int zeichen = r.Int32();
                        uint art = r.UInt32();
                        string t = Text(k);
                        int u = zeichen < 0 ? t.Length : AtspiUebersetzung.ZuUtf16(t, zeichen);
                        // A character rectangle is requested only for an offset inside the text of
                        // a node with the Text pattern. Otherwise a default rectangle goes through
                        // the same conversion.
                        var zeichenausdehnung = u < t.Length && (k.Muster & AutomationMuster.Text) != 0
                            ? baum.ZeichenRechteck(k.Id, u) : default;
                        // The character rectangle is converted exactly like a node rectangle,
                        // using the rectangle of this node's parent.
                        var (x, y, breite, höhe) = AtspiUebersetzung.Ausdehnung(zeichenausdehnung,
                            fenster.Skalierung(), art, fenster.Ursprung(), Elternrechteck(stand, k));
                        w.Int32(x); w.Int32(y); w.Int32(breite); w.Int32(höhe);
                        bus.Antworte(n, "iiii", w);
                        return true;
                    }
                    case "GetTextAtOffset" or "GetTextBeforeOffset" or "GetStringAtOffset" or "GetTextAfterOffset":
                    {
                        var r = n.Leser();
                        int zeichen = r.Int32();
                        uint grenze = r.UInt32();
                        string t = Text(k);
                        int u = AtspiUebersetzung.ZuUtf16(t, Math.Max(0, zeichen));
                        // GetStringAtOffset sends its granularity as is; the other three send the
                        // older boundary type, which AlteGrenze maps first. Example: 0 stays a
                        // character, 1 or 2 become 1 (a word), 3 or 4 become 2, which Einheit
                        // answers with the whole text, and 5 becomes 3 (a line).
                        var (anfang, ende) = Einheit(t, u, n.Methode == "GetStringAtOffset" ? grenze : AlteGrenze(grenze));
                        // The UTF-16 range is cut out, and both ends are sent back as code point
                        // offsets.
                        w.String(t[anfang..ende]);
                        w.Int32(AtspiUebersetzung.ZuUnicode(t, anfang));
                        w.Int32(AtspiUebersetzung.ZuUnicode(t, ende));
                        bus.Antworte(n, "sii", w);
                        return true;
                    }
                }
                break;
            case "org.a11y.atspi.EditableText":
                switch (n.Methode)
                {
                    case "SetTextContents":
                    {
                        var r = n.Leser();
                        // The new text is passed as the value of a SetzeWert action with both
                        // numbers 0. The reply is whether the tree carried the action out.
                        w.Bool(baum.FuehreAus(k.Id, BarriereAktion.SetzeWert, 0, 0, r.String()));
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                }
                break;
            case "org.a11y.atspi.Selection":
                switch (n.Methode)
                {
                    case "GetSelectedChild":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        // These indices count the selected children, not all children.
                        if ((uint)i < (uint)k.Gewaehlt.Length)
                            w.Referenz(Bus, AtspiUebersetzung.Pfad(k.Gewaehlt[i]));
                        else
                            w.Referenz("", "/org/a11y/atspi/null");
                        bus.Antworte(n, "(so)", w);
                        return true;
                    }
                    case "SelectChild" or "DeselectChild" or "IsChildSelected" or "DeselectSelectedChild":
                    {
                        var r = n.Leser();
                        int i = r.Int32();
                        // An index outside the children gives 0, which the branches below read as
                        // no child, the same value Beantworte reads as no object.
                        int kind = (uint)i < (uint)k.Kinder.Length ? k.Kinder[i] : 0;
                        // SelectChild adds to the selection in a multi-select container and
                        // replaces it otherwise. DeselectChild removes the child.
                        // DeselectSelectedChild indexes the selected children, not all children.
                        // IsChildSelected only tests membership in Gewaehlt.
                        bool istAuswahl = n.Methode == "SelectChild"
                            ? kind != 0 && baum.FuehreAus(kind,
                                k.Mehrfachauswahl ? BarriereAktion.ErgaenzeAuswahl : BarriereAktion.Auswaehlen)
                            : n.Methode == "DeselectChild"
                                ? kind != 0 && baum.FuehreAus(kind, BarriereAktion.ReduziereAuswahl)
                                : n.Methode == "DeselectSelectedChild"
                                    ? (uint)i < (uint)k.Gewaehlt.Length && baum.FuehreAus(k.Gewaehlt[i], BarriereAktion.ReduziereAuswahl)
                                    : k.Gewaehlt.IndexOf(kind) >= 0;
                        w.Bool(istAuswahl);
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                    case "ClearSelection":
                    {
                        bool ok = true;
                        // With &=, every deselection runs even after one fails. The answer is true
                        // only if each one succeeded, and it is true when nothing was selected.
                        foreach (int gewaehlt in k.Gewaehlt)
                            ok &= baum.FuehreAus(gewaehlt, BarriereAktion.ReduziereAuswahl);
                        w.Bool(ok);
                        bus.Antworte(n, "b", w);
                        return true;
                    }
                    case "SelectAll":
                        // SelectAll is answered with false and does nothing.
                        w.Bool(false);
                        bus.Antworte(n, "b", w);
                        return true;
                }
                break;
            case "org.freedesktop.DBus.Properties":
                switch (n.Methode)
                {
                    case "Get":
                    {
                        var r = n.Leser();
                        string schnittstelle = r.String(), eigenschaft = r.String();
                        if (!Eigenschaft(w, schnittstelle, eigenschaft, k, stand, wurzel))
                            return Fehler(n, bus, eigenschaft);
                        bus.Antworte(n, "v", w);
                        return true;
                    }
                    case "GetAll":
                    {
                        var r = n.Leser();
                        string schnittstelle = r.String();
                        // An unknown interface, or one the node does not offer, gives an empty
                        // dictionary rather than an error: a name Eigenschaft cannot answer for the
                        // node would leave a key with no value.
                        var name = AtspiUebersetzung.Schnittstellen(k).Contains(schnittstelle)
                            ? Namen(schnittstelle) : [];
                        var feld = w.BeginneFeld(8);
                        foreach (string eigenschaft in name)
                        {
                            w.Struktur();
                            w.String(eigenschaft);
                            Eigenschaft(w, schnittstelle, eigenschaft, k, stand, wurzel);
                        }
                        w.BeendeFeld(feld);
                        bus.Antworte(n, "a{sv}", w);
                        return true;
                    }
                    case "Set":
                    {
                        var r = n.Leser();
                        string schnittstelle = r.String(), eigenschaft = r.String(), signatur = r.Signatur();
                        // Only CurrentValue on the Value interface with a double value is applied,
                        // and the tree's result is not reported. Other properties are acknowledged
                        // with no change.
                        if (schnittstelle == "org.a11y.atspi.Value"
                            && eigenschaft == "CurrentValue" && signatur == "d")
                            baum.FuehreAus(k.Id, BarriereAktion.SetzeZahlenwert, r.Double());
                        bus.Antworte(n, "", null);
                        return true;
                    }
                }
                break;
        }
        // Interfaces or methods not matched above end here as UnknownMethod.
        return Fehler(n, bus, n.Methode);
    }

    /// <summary>
    /// Die Schnittstellen Table und TableCell; beide teilen die Zustellung, weil ein Knoten
    /// ein Gitter oder eine Zelle ist.
    /// </summary>
    private bool Tabelle(DBusNachricht n, DBusVerbindung bus, DBusSchreiber w, BarriereKnoten k,
        BarriereStand stand, Barrierebaum baum)
    {
        // The Table interface is answered only for nodes with the table pattern. Otherwise control
        // falls through to the TableCell check and then to UnknownMethod.
        if (n.Schnittstelle == "org.a11y.atspi.Table"
            && (k.Muster & AutomationMuster.Tabelle) != 0)
        {
            // spalten holds the row count and breite the column count, and the cases below use
            // them that way.
            int spalten = k.ZeilenAnzahl, breite = k.SpaltenAnzahl;
            switch (n.Methode)
            {
                case "GetAccessibleAt":
                {
                    var r = n.Leser();
                    int zeile = r.Int32(), spalte = r.Int32();
                    Verweis(w, BarriereTabelle.Zelle(stand, k, zeile, spalte)?.Id);
                    bus.Antworte(n, "(so)", w);
                    return true;
                }
                case "GetIndexAt":
                {
                    var r = n.Leser();
                    int zeile = r.Int32(), spalte = r.Int32();
                    // The flat index is row times column count plus column, computed in long and
                    // clamped. Example: 3 rows and 4 columns, cell (2, 1), give 2 * 4 + 1 = 9; any
                    // coordinate out of range gives -1.
                    w.Int32(zeile >= 0 && spalte >= 0 && zeile < spalten && spalte < breite
                        ? (int)Math.Min((long)zeile * breite + spalte, int.MaxValue) : -1);
                    bus.Antworte(n, "i", w);
                    return true;
                }
                case "GetRowAtIndex" or "GetColumnAtIndex":
                {
                    var r = n.Leser();
                    int fortlaufend = r.Int32();
                    // The test breite > 0 guards the division below, and the bound is computed in
                    // long so rows times columns cannot overflow. Example: index 9 with 4 columns
                    // gives row 2 and column 1.
                    bool gueltig = breite > 0 && fortlaufend >= 0 && fortlaufend < (long)spalten * breite;
                    w.Int32(!gueltig ? -1
                        : n.Methode == "GetRowAtIndex" ? fortlaufend / breite : fortlaufend % breite);
                    bus.Antworte(n, "i", w);
                    return true;
                }
                case "GetRowDescription":
                {
                    var r = n.Leser();
                    // The row number is read only to consume it; row descriptions are always
                    // empty.
                    r.Int32();
                    w.String("");
                    bus.Antworte(n, "s", w);
                    return true;
                }
                case "GetColumnDescription":
                {
                    var r = n.Leser();
                    // A column's description is the name of its header node, or empty where there
                    // is no header.
                    w.String(BarriereTabelle.KopfDerSpalte(stand, k, r.Int32())?.Name ?? "");
                    bus.Antworte(n, "s", w);
                    return true;
                }
                case "GetColumnExtentAt" or "GetRowExtentAt":
                {
                    var r = n.Leser();
                    int zeile = r.Int32(), spalte = r.Int32();
                    // Each cell spans one row and one column, so the extent is 1 inside the grid
                    // and 0 outside it.
                    w.Int32(zeile >= 0 && spalte >= 0 && zeile < spalten && spalte < breite ? 1 : 0);
                    bus.Antworte(n, "i", w);
                    return true;
                }
                case "GetRowHeader":
                {
                    var r = n.Leser();
                    r.Int32();
                    // Row headers are not offered: the argument is read and the null object is
                    // returned.
                    Verweis(w, null);
                    bus.Antworte(n, "(so)", w);
                    return true;
                }
                case "GetColumnHeader":
                {
                    var r = n.Leser();
                    Verweis(w, BarriereTabelle.KopfDerSpalte(stand, k, r.Int32())?.Id);
                    bus.Antworte(n, "(so)", w);
                    return true;
                }
                case "GetSelectedRows":
                {
                    var feld = w.BeginneFeld(4);
                    // Only selected nodes with the row role count. PositionImSatz is one-based, so
                    // 1 is subtracted to give the zero-based row.
                    foreach (int gewaehlt in k.Gewaehlt)
                        if (stand.Knoten(gewaehlt) is { Rolle: AutomationRolle.Zeile } zeile)
                            w.Int32(zeile.PositionImSatz - 1);
                    w.BeendeFeld(feld);
                    bus.Antworte(n, "ai", w);
                    return true;
                }
                case "GetSelectedColumns":
                {
                    // Column selection is not tracked, so this list is always empty, matching
                    // NSelectedColumns of 0.
                    w.BeendeFeld(w.BeginneFeld(4));
                    bus.Antworte(n, "ai", w);
                    return true;
                }
                case "IsRowSelected" or "IsColumnSelected":
                {
                    var r = n.Leser();
                    // Only rows can be selected, so IsColumnSelected is always false.
                    w.Bool(n.Methode == "IsRowSelected" && ZeileGewaehlt(stand, k, r.Int32()));
                    bus.Antworte(n, "b", w);
                    return true;
                }
                case "AddRowSelection" or "RemoveRowSelection":
                {
                    var r = n.Leser();
                    // A row index that names no row answers false. Otherwise adding selects or
                    // extends the selection depending on multi-select, and removing reduces it.
                    if (BarriereTabelle.Zeile(stand, k, r.Int32()) is { } zeile)
                    {
                        var aktion = n.Methode == "RemoveRowSelection" ? BarriereAktion.ReduziereAuswahl
                            : k.Mehrfachauswahl ? BarriereAktion.ErgaenzeAuswahl : BarriereAktion.Auswaehlen;
                        w.Bool(baum.FuehreAus(zeile.Id, aktion));
                    }
                    else w.Bool(false);
                    bus.Antworte(n, "b", w);
                    return true;
                }
                case "AddColumnSelection" or "RemoveColumnSelection":
                {
                    var r = n.Leser();
                    // The column index is consumed and the call refused, because columns cannot be
                    // selected.
                    r.Int32();
                    w.Bool(false);
                    bus.Antworte(n, "b", w);
                    return true;
                }
                case "GetRowColumnExtentsAtIndex":
                {
                    var r = n.Leser();
                    int fortlaufend = r.Int32();
                    // Writes success, row, column, both spans of 1 and whether the row is
                    // selected, in the order the biiiib signature expects. An invalid index gives
                    // false, -1, -1, 0, 0, false.
                    bool gueltig = breite > 0 && fortlaufend >= 0 && fortlaufend < (long)spalten * breite;
                    int zeile = gueltig ? fortlaufend / breite : -1;
                    w.Bool(gueltig);
                    w.Int32(zeile);
                    w.Int32(gueltig ? fortlaufend % breite : -1);
                    w.Int32(gueltig ? 1 : 0);
                    w.Int32(gueltig ? 1 : 0);
                    w.Bool(gueltig && ZeileGewaehlt(stand, k, zeile));
                    bus.Antworte(n, "biiiib", w);
                    return true;
                }
                case "IsSelected":
                {
                    var r = n.Leser();
                    int zeile = r.Int32();
                    // The column is read and ignored: a cell counts as selected when its row is.
                    r.Int32();
                    w.Bool(ZeileGewaehlt(stand, k, zeile));
                    bus.Antworte(n, "b", w);
                    return true;
                }
            }
        }
        // TableCell needs the cell pattern. A Table call on a non-table node also reaches this
        // check, fails it, and ends as UnknownMethod.
        if (n.Schnittstelle == "org.a11y.atspi.TableCell"
            && (k.Muster & AutomationMuster.Tabellenzelle) != 0)
        {
            switch (n.Methode)
            {
                case "GetRowColumnSpan":
                    // Row, column, row span and column span; both spans are always 1.
                    w.Int32(k.Zeile);
                    w.Int32(k.Spalte);
                    w.Int32(1);
                    w.Int32(1);
                    bus.Antworte(n, "iiii", w);
                    return true;
                case "GetColumnHeaderCells":
                {
                    var feld = w.BeginneFeld(8);
                    // At most one column header is listed, the one BarriereTabelle.Kopf gives for
                    // this cell.
                    if (BarriereTabelle.Kopf(stand, k) is { } kopf)
                        w.Referenz(Bus, AtspiUebersetzung.Pfad(kopf.Id));
                    w.BeendeFeld(feld);
                    bus.Antworte(n, "a(so)", w);
                    return true;
                }
                case "GetRowHeaderCells":
                {
                    w.BeendeFeld(w.BeginneFeld(8));
                    bus.Antworte(n, "a(so)", w);
                    return true;
                }
            }
        }
        return Fehler(n, bus, n.Methode);
    }

    // ── Eigenschaften ───────────────────────────────────────────────────────

    /// <summary>Ob die Zeile der Tabelle ausgewählt ist.</summary>
    private static bool ZeileGewaehlt(BarriereStand stand, BarriereKnoten tabelle, int zeile) =>
        BarriereTabelle.Zeile(stand, tabelle, zeile) is { } zeilenobjekt
        && (zeilenobjekt.Zustand & AutomationZustand.Gewaehlt) != 0;

    /// <summary>
    /// Writes a reference to the node, or the null object when the id is null, which is what the
    /// table lookups give for cells or headers that do not exist.
    /// </summary>
    private void Verweis(DBusSchreiber w, int? id)
    {
        if (id is { } kennung)
            w.Referenz(Bus, AtspiUebersetzung.Pfad(kennung));
        else
            w.Referenz("", "/org/a11y/atspi/null");
    }

    /// <summary>Die Eigenschaften, die <c>GetAll</c> einer Schnittstelle aufzählt.</summary>
    private static string[] Namen(string schnittstelle) => schnittstelle switch
    {
        "org.a11y.atspi.Table" =>
            new[] { "NRows", "NColumns", "NSelectedRows", "NSelectedColumns", "Caption", "Summary" },
        "org.a11y.atspi.TableCell" =>
            new[] { "ColumnSpan", "RowSpan", "Position", "Table" },
        "org.a11y.atspi.Accessible" =>
            new[] { "Name", "Description", "Parent", "ChildCount", "Locale", "AccessibleId", "HelpText" },
        "org.a11y.atspi.Value" =>
            new[] { "MinimumValue", "MaximumValue", "MinimumIncrement", "CurrentValue", "Text" },
        "org.a11y.atspi.Text" => new[] { "CharacterCount", "CaretOffset" },
        "org.a11y.atspi.Selection" => new[] { "NSelectedChildren" },
        "org.a11y.atspi.Action" => new[] { "NActions" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Writes one property as a variant and reports whether it exists for this node. Table and
    /// TableCell properties also need the matching pattern, so Get on a non-table node ends as
    /// UnknownMethod instead of writing a value.
    /// </summary>
    private bool Eigenschaft(DBusSchreiber w, string schnittstelle, string name, BarriereKnoten k,
        BarriereStand stand, bool wurzel)
    {
        switch (schnittstelle)
        {
            case "org.a11y.atspi.Accessible":
                switch (name)
                {
                    case "Name":
                        w.VarianteString(k.Name);
                        return true;
                    case "Description" or "HelpText":
                        w.VarianteString(k.Hilfetext);
                        return true;
                    case "Parent":
                        // The window root names the application root as its parent; every other
                        // node gives the path of its parent node.
                        if (wurzel) w.VarianteReferenz(Bus, "/org/a11y/atspi/accessible/root");
                        else w.VarianteReferenz(Bus, AtspiUebersetzung.Pfad(k.ElternId));
                        return true;
                    case "ChildCount":
                        w.VarianteInt32(k.Kinder.Length);
                        return true;
                    case "Locale":
                        w.VarianteString("");
                        return true;
                    case "AccessibleId":
                        // AccessibleId is the node id with k in front, so node 42 gives k42.
                        w.VarianteString("k" + k.Id);
                        return true;
                }
                break;
            case "org.a11y.atspi.Value":
                switch (name)
                {
                    case "MinimumValue":
                        w.VarianteDouble(k.Bereich.Minimum);
                        return true;
                    case "MaximumValue":
                        w.VarianteDouble(k.Bereich.Maximum);
                        return true;
                    case "MinimumIncrement":
                        w.VarianteDouble(k.Bereich.KleinerSchritt);
                        return true;
                    case "CurrentValue":
                        w.VarianteDouble(k.Bereich.Wert);
                        return true;
                    case "Text":
                        w.VarianteString(k.Wert);
                        return true;
                }
                break;
            case "org.a11y.atspi.Text":
                switch (name)
                {
                    case "CharacterCount":
                        w.VarianteInt32(AtspiUebersetzung.ZeichenAnzahl(Text(k)));
                        return true;
                    case "CaretOffset":
                        w.VarianteInt32(AtspiUebersetzung.ZuUnicode(Text(k), k.Text.Caret));
                        return true;
                }
                break;
            case "org.a11y.atspi.Selection":
                switch (name)
                {
                    case "NSelectedChildren":
                        w.VarianteInt32(k.Gewaehlt.Length);
                        return true;
                }
                break;
            case "org.a11y.atspi.Action":
                switch (name)
                {
                    case "NActions":
                        w.VarianteInt32(AtspiUebersetzung.Aktionen(k).Count);
                        return true;
                }
                break;
            case "org.a11y.atspi.Table":
                switch (name)
                {
                    case "NRows":
                        if ((k.Muster & AutomationMuster.Tabelle) == 0) break;
                        w.VarianteInt32(k.ZeilenAnzahl);
                        return true;
                    case "NColumns":
                        if ((k.Muster & AutomationMuster.Tabelle) == 0) break;
                        w.VarianteInt32(k.SpaltenAnzahl);
                        return true;
                    case "NSelectedRows":
                        if ((k.Muster & AutomationMuster.Tabelle) == 0) break;
                        w.VarianteInt32(k.Gewaehlt.Length);
                        return true;
                    case "NSelectedColumns":
                        if ((k.Muster & AutomationMuster.Tabelle) == 0) break;
                        // Columns are never selected, so this count is fixed at 0.
                        w.VarianteInt32(0);
                        return true;
                    case "Caption" or "Summary":
                        if ((k.Muster & AutomationMuster.Tabelle) == 0) break;
                        w.VarianteReferenz("", "/org/a11y/atspi/null");
                        return true;
                }
                break;
            case "org.a11y.atspi.TableCell":
                switch (name)
                {
                    case "ColumnSpan" or "RowSpan":
                        if ((k.Muster & AutomationMuster.Tabellenzelle) == 0) break;
                        w.VarianteInt32(1);
                        return true;
                    case "Position":
                        if ((k.Muster & AutomationMuster.Tabellenzelle) == 0) break;
                        w.VarianteZweiInt32(k.Zeile, k.Spalte);
                        return true;
                    case "Table":
                        // Table is reported only when the grid node exists in the current state;
                        // otherwise the property counts as missing.
                        if ((k.Muster & AutomationMuster.Tabellenzelle) != 0 && stand.Knoten(k.GitterId) is not null)
                        {
                            w.VarianteReferenz(Bus, AtspiUebersetzung.Pfad(k.GitterId));
                            return true;
                        }
                        break;
                }
                break;
        }
        return false;
    }

    // ── Text, Ausschnitt, Richtung ──────────────────────────────────────────

    /// <summary>Der Text des Knotens; bei einem Kennwortfeld leer.</summary>
    private static string Text(BarriereKnoten k) =>
        k.Kennwort ? "" : (k.Muster & AutomationMuster.Text) != 0 ? k.Wert : k.Name;

    /// <summary>Der Ausschnitt zwischen zwei Unicode-Stellen, das Ende kann über das Ende hinaus
    /// stehen.</summary>
    private static string Ausschnitt(BarriereKnoten k, int anfang, int ende)
    {
        // The offsets are code points, and they are converted to UTF-16 indices before slicing.
        string t = Text(k);
        // A negative end means the end of the text.
        int s = ende < 0 ? t.Length : AtspiUebersetzung.ZuUtf16(t, ende);
        // The start is clamped to 0 and to the end, so a start past the end gives an empty string
        // rather than an exception. Example: a text of five UTF-16 units with start 1 and end -1
        // gives the range 1..5.
        int r = Math.Min(AtspiUebersetzung.ZuUtf16(t, Math.Max(0, anfang)), s);
        return t[r..s];
    }

    /// <summary>Die alte Grenzart (Zeichen, Wort-, Satz- und Zeilenanfang oder -ende) auf die
    /// Granularität abgebildet.</summary>
    private static uint AlteGrenze(uint grenze) => grenze switch
    {
        0 => 0u,
        1 or 2 => 1u,
        3 or 4 => 2u,
        _ => 3u,
    };

    /// <summary>Das Zeichen, das Wort samt folgendem Leerraum oder die Zeile samt Umbruch an
    /// der Stelle; sonst der ganze Text.</summary>
    private static (int Anfang, int Ende) Einheit(string text, int i, uint granularitaet)
    {
        // Empty text gives an empty range. This also keeps the clamp below from getting an upper
        // bound under its lower one, which makes Math.Clamp throw.
        if (text.Length == 0) return (0, 0);
        // An offset past the end is moved onto the last unit, so a request at the very end answers
        // for the final character, word or line.
        i = Math.Clamp(i, 0, text.Length - 1);
        switch (granularitaet)
        {
            case 0:
                // Pointing at the second half of a surrogate pair moves back to its first half,
                // and a complete pair spans two units. Example: in a string that is one pair, i =
                // 1 steps back to 0 and gives (0, 2).
                if (char.IsLowSurrogate(text[i]) && i > 0) i--;
                return (i, i + (char.IsHighSurrogate(text[i])
                    && i + 1 < text.Length ? 2 : 1));
            case 1:
            {
                // For a word, the start moves back to just after the previous whitespace, and the
                // end moves forward over the word and then over the whitespace after it. Example:
                // "ab cd" at i = 1 gives (0, 3), the text "ab ".
                int a = i; while (a > 0 && !char.IsWhiteSpace(text[a - 1])) a--;
                int e = i; while (e < text.Length && !char.IsWhiteSpace(text[e])) e++;
                while (e < text.Length && char.IsWhiteSpace(text[e])) e++;
                return (a, e);
            }
            case 3:
            case 4:
            {
                // For a line, the start moves back to just after the previous newline and the end
                // forward to the next one, with that newline included. Example: "x\ny" at i = 0
                // gives (0, 2), and at i = 2 gives (2, 3).
                int a = i; while (a > 0 && text[a - 1] != '\n') a--;
                int e = i; while (e < text.Length && text[e] != '\n') e++;
                return (a, Math.Min(text.Length, e + 1));
            }
            default:
                // Any other granularity answers with the whole text.
                return (0, text.Length);
        }
    }

    /// <summary>
    /// Geometry for a node: its rectangle with the window's current scale, the requested coordinate
    /// type, the origin and the parent rectangle. Scale and origin are read anew on every call.
    /// </summary>
    private static (int X, int Y, int Breite, int Höhe) Ausdehnung(BarriereKnoten k,
        BarriereStand stand, (Barrierebaum Baum, Func<double> Skalierung, Func<(int X, int Y)> Ursprung) fenster, uint art) =>
        AtspiUebersetzung.Ausdehnung(k.Rechteck, fenster.Skalierung(), art, fenster.Ursprung(),
            Elternrechteck(stand, k));

    /// <summary>Das Rechteck des Elternknotens, sonst leer.</summary>
    private static Rect Elternrechteck(BarriereStand stand, BarriereKnoten k) =>
        stand.Knoten(k.ElternId)?.Rechteck ?? default;

    /// <summary>Der Punkt des Aufrufs in Einheiten des Knotenbaums; Bildschirmkoordinaten werden
    /// um den Ursprung des Fensters verschoben.</summary>
    private static Point Einheiten(int x, int y, uint art,
        (Barrierebaum Baum, Func<double> Skalierung, Func<(int X, int Y)> Ursprung) fenster)
    {
        // A scale that is zero, negative or not finite is taken as 1, so the division below cannot
        // give infinity or NaN.
        double neu = fenster.Skalierung();
        if (neu <= 0 || !double.IsFinite(neu)) neu = 1;
        // Type 0 means screen coordinates, which are moved by the window origin; other types are
        // not shifted. Example: origin (100, 50), scale 2 and screen point (300, 250) become (200,
        // 200) and then (100, 100).
        if (art == 0u)
        {
            var (x0, y0) = fenster.Ursprung();
            x -= x0;
            y -= y0;
        }
        return new Point(x / neu, y / neu);
    }

    /// <summary>Der tiefste Knoten unter dem Punkt, die hinteren Kinder zuerst.</summary>
    private static BarriereKnoten? Treffer(BarriereStand stand, BarriereKnoten k, Point punkt)
    {
        // A point outside the start node gives null, and the search never leaves this node's
        // subtree.
        if (!k.Rechteck.Contains(punkt)) return null;
        var treffer = k;
        // At most 256 levels are descended, which bounds the walk however the child links are
        // arranged.
        for (int tiefe = 0; tiefe < 256; tiefe++)
        {
            BarriereKnoten? gefunden = null;
            var kinder = treffer.Kinder;
            // Children are tried from last to first and the first hit wins, so of two overlapping
            // siblings the one listed later is taken. Children missing from the state are skipped.
            for (int i = kinder.Length - 1; i >= 0 && gefunden == null; i--)
                if (stand.Knoten(kinder[i]) is { } vorhanden && vorhanden.Rechteck.Contains(punkt))
                    gefunden = vorhanden;
            if (gefunden == null) break;
            treffer = gefunden;
        }
        return treffer;
    }

    /// <summary>Leert den wiederverwendeten Schreiber und gibt ihn zurück.</summary>
    private DBusSchreiber Rumpf()
    {
        _rumpf.Leere();
        return _rumpf;
    }

    // ── Schreibhilfen ───────────────────────────────────────────────────────

    private static void Zustand(DBusSchreiber w, uint a, uint b)
    {
        // The state set is an array of two uint32 words, aligned to 4 bytes as D-Bus requires for
        // elements of that size.
        var feld = w.BeginneFeld(4);
        w.UInt32(a);
        w.UInt32(b);
        w.BeendeFeld(feld);
    }

    private static void Texte(DBusSchreiber w, List<string> texte)
    {
        // Strings in a D-Bus array align to their 4-byte length prefix.
        var feld = w.BeginneFeld(4);
        foreach (string text in texte)
            w.String(text);
        w.BeendeFeld(feld);
    }

    private static void Woerter(DBusSchreiber w, List<(string Name, string Wert)> paare)
    {
        // Dictionary entries are structs and align to 8 bytes. Each one starts with Struktur
        // before its key and value.
        var feld = w.BeginneFeld(8);
        foreach (var (name, wert) in paare)
        {
            w.Struktur();
            w.String(name);
            w.String(wert);
        }
        w.BeendeFeld(feld);
    }

    /// <summary>
    /// Answers with UnknownMethod and returns true, because the message has been answered, only
    /// with an error.
    /// </summary>
    private static bool Fehler(DBusNachricht n, DBusVerbindung bus, string was)
    {
        bus.Fehler(n, "org.freedesktop.DBus.Error.UnknownMethod",
            "Unbekannt: " + n.Schnittstelle + "." + was);
        return true;
    }
}
