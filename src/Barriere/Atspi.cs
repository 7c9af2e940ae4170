/*
 * Gathers the names and numbers used to speak AT-SPI over D-Bus: interface names for calls,
 * properties and signals, object paths, role codes, state bit numbers, and enum values for
 * coordinate spaces, component layers and text granularity. Role codes are unsigned because AT-SPI
 * reports a role as a uint32. State entries are plain int bit positions in the state set.
 */
namespace Wellavik.UI.Hosts.Linux.Barriere;

/// <summary>AT-SPI-Konstanten: Schnittstellen, Objektpfade, Rollen, Zustände, Koordinatenräume und
/// Texträume. Referenz: at-spi2-atk 2.x (Atspi-2.0).</summary>
internal static class Atspi
{
    /// <summary>
    /// These are interface names as they appear in the interface field of incoming method calls and
    /// outgoing signals.
    /// </summary>
    public const string Accessible = "org.a11y.atspi.Accessible";
    public const string Component = "org.a11y.atspi.Component";
    public const string Action = "org.a11y.atspi.Action";
    public const string Value = "org.a11y.atspi.Value";
    public const string Text = "org.a11y.atspi.Text";
    public const string EditableText = "org.a11y.atspi.EditableText";
    public const string Selection = "org.a11y.atspi.Selection";
    public const string Application = "org.a11y.atspi.Application";
    public const string Properties = "org.freedesktop.DBus.Properties";
    /// <summary>
    /// These are signal interfaces: object events such as state or text changes go out under
    /// Event.Object, and focus changes go out under Event.Focus.
    /// </summary>
    public const string EreignisObjekt = "org.a11y.atspi.Event.Object";
    public const string EreignisFokus = "org.a11y.atspi.Event.Focus";
    public const string Socket = "org.a11y.atspi.Socket";
    public const string Registry = "org.a11y.atspi.Registry";

    public const string Table = "org.a11y.atspi.Table";
    public const string TableCell = "org.a11y.atspi.TableCell";

    /// <summary>
    /// Each accessible object is addressed by a path. The root has this fixed path, other objects
    /// use Pfadanfang plus a per-object suffix, and Nullpfad stands for a reference to no object.
    /// </summary>
    public const string Wurzelpfad = "/org/a11y/atspi/accessible/root";
    public const string Pfadanfang = "/org/a11y/atspi/accessible/";
    public const string Nullpfad = "/org/a11y/atspi/null";

    /// <summary>Rolle „application“: das Wurzelobjekt der Anwendung.</summary>
    public const uint RolleAnwendung = 75;
    public const uint RolleUnbekannt = 67;
    public const uint CheckBox = 7;
    public const uint ComboBox = 11;
    public const uint Frame = 23;
    public const uint Image = 27;
    public const uint Label = 29;
    public const uint List = 31;
    public const uint ListItem = 32;
    public const uint Menu = 33;
    public const uint MenuBar = 34;
    public const uint MenuItem = 35;
    public const uint PageTab = 37;
    public const uint PageTabList = 38;
    public const uint Panel = 39;
    public const uint PasswordText = 40;
    public const uint ProgressBar = 42;
    public const uint PushButton = 43;
    public const uint RadioButton = 44;
    public const uint ScrollBar = 48;
    public const uint ScrollPane = 49;
    public const uint Separator = 50;
    public const uint Slider = 51;
    public const uint SpinButton = 52;
    public const uint ToggleButton = 62;
    public const uint ToolTip = 64;
    public const uint Tree = 65;
    public const uint Entry = 79;
    public const uint TreeItem = 91;
    public const uint StatusBar = 54;
    public const uint ToolBar = 63;
    public const uint Notification = 101;
    public const uint RolleTabelle = 55;
    public const uint RolleTabellenzelle = 56;
    public const uint RolleSpaltenkopf = 57;
    public const uint RolleTabellenzeile = 90;
    public const uint RolleVerweis = 88;
    public const uint RolleMeldung = 2;
    public const uint RolleDialog = 16;
    public const uint Calendar = 5;
    public const uint DateEditor = 12;
    public const uint PushButtonMenu = 129;

    // AtspiStateType — die Bitnummern in den zwei Wörtern des Zustandsbitsatzes.
    public const int Active = 1;
    /// <summary>
    /// State bits fill two 32-bit words, so bit n sits in word n / 32 at position n % 32. Visible
    /// (30) is bit 30 of the first word, and Indeterminate (32) is bit 0 of the second. Focusable
    /// plus Focused gives (1 &lt;&lt; 11) | (1 &lt;&lt; 12) = 6144 in the first word.
    /// </summary>
    public const int Checked = 4;
    public const int Collapsed = 5;
    public const int Editable = 7;
    public const int Enabled = 8;
    public const int Expandable = 9;
    public const int Expanded = 10;
    public const int Focusable = 11;
    public const int Focused = 12;
    public const int HasTooltip = 13;
    public const int Horizontal = 14;
    public const int Modal = 16;
    public const int MultiLine = 17;
    public const int Multiselectable = 18;
    public const int Selectable = 22;
    public const int Selected = 23;
    public const int Sensitive = 24;
    public const int Showing = 25;
    public const int SingleLine = 26;
    public const int Vertical = 29;
    public const int Visible = 30;
    public const int Indeterminate = 32;
    public const int Checkable = 41;
    public const int HasPopup = 42;
    public const int ReadOnly = 43;

    /// <summary>
    /// These are coordinate spaces for Component calls: absolute on screen, relative to the
    /// top-level window, or relative to the parent object.
    /// </summary>
    public const uint CoordScreen = 0;
    public const uint CoordWindow = 1;
    public const uint CoordParent = 2;
    /// <summary>
    /// This is a component layer value rather than a coordinate space.
    /// </summary>
    public const uint LayerWidget = 3;

    /// <summary>
    /// These are text granularities for offset queries: they set how far the unit around an offset
    /// reaches, from a single character up to a paragraph.
    /// </summary>
    public const uint GranularityChar = 0;
    public const uint GranularityWord = 1;
    public const uint GranularitySentence = 2;
    public const uint GranularityLine = 3;
    public const uint GranularityParagraph = 4;
}
