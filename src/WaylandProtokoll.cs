/*
 * Builds, once per process, the native interface and message tables that libwayland-client expects
 * for the protocols the host speaks, using the managed description in Beschreibung. The
 * constructor works in two passes. First it allocates a zeroed WlInterface block for every
 * described name, then it fills in each block's name, version and request and event arrays. When
 * filling the arrays, a message's argument types resolve first against these own blocks and
 * otherwise through the kern callback. Gemeinsam hands out the single shared instance, creating it
 * under a lock on first use.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Was eine Schnittstelle anbietet — und welche Schnittstellen ihre Anfragen und Ereignisse bedeuten.
/// </summary>
/// <remarks>
/// Spiegel der XML-Dateien aus <c>wayland-protocols</c> — Namen, Argumente und Typen stimmen, sonst
/// fiele der Compositor die Verbindung an. Uebertragen ist nur, was der Host tatsaechlich benutzt.
/// </remarks>
internal readonly record struct Nachricht(string Name, string Signatur, params string[] Typen);

/// <summary>
/// Anfragen and Ereignisse become the native request and event arrays in this order, so a message's
/// index here is the opcode used when sending or dispatching it.
/// </summary>
internal sealed record Schnittstelle(string Name, int Version, Nachricht[] Anfragen, Nachricht[] Ereignisse);

/// <summary>
/// Das eigene Verzeichnis der Schnittstellen, die der Host spricht.
/// </summary>
internal sealed unsafe class WaylandProtokoll
{
    /// <summary>
    /// In every message, the number of Typen entries must equal the argument letters counted by
    /// Argumente. A '?' only marks the next argument nullable, so "n?oo" needs three entries. A
    /// null entry stands for an argument that names no interface.
    /// </summary>
    public static readonly Schnittstelle[] Beschreibung =
    [
        new("xdg_wm_base", 1, [
                new("destroy", ""),
                new("create_positioner", "n", "xdg_positioner"),
                new("get_xdg_surface", "no", "xdg_surface", "wl_surface"),
                new("pong", "u", [null!]),
            ],
            [new("ping", "u", [null!])]),
        new("xdg_surface", 1, [
                new("destroy", ""),
                new("get_toplevel", "n", "xdg_toplevel"),
                new("get_popup", "n?oo", "xdg_popup", "xdg_surface", "xdg_positioner"),
                new("set_window_geometry", "iiii", null!, null!, null!, null!),
                new("ack_configure", "u", [null!]),
            ],
            [new("configure", "u", [null!])]),
        new("xdg_toplevel", 1, [
                new("destroy", ""),
                new("set_parent", "?o", "xdg_toplevel"),
                new("set_title", "s", [null!]),
                new("set_app_id", "s", [null!]),
                new("show_window_menu", "ouii", "wl_seat", null!, null!, null!),
                new("move", "ou", "wl_seat", null!),
                new("resize", "ouu", "wl_seat", null!, null!),
                new("set_max_size", "ii", null!, null!),
                new("set_min_size", "ii", null!, null!),
                new("set_maximized", ""),
                new("unset_maximized", ""),
                new("set_fullscreen", "?o", "wl_output"),
                new("unset_fullscreen", ""),
                new("set_minimized", ""),
            ],
            [
                new("configure", "iia", null!, null!, null!),
                new("close", ""),
            ]),
        new("zxdg_decoration_manager_v1", 1, [
                new("destroy", ""),
                new("get_toplevel_decoration", "no", "zxdg_toplevel_decoration_v1", "xdg_toplevel"),
            ], []),
        new("zxdg_toplevel_decoration_v1", 1, [
                new("destroy", ""),
                new("set_mode", "u", [null!]),
                new("unset_mode", ""),
            ],
            [new("configure", "u", [null!])]),
        new("wp_viewporter", 1, [
                new("destroy", ""),
                new("get_viewport", "no", "wp_viewport", "wl_surface"),
            ], []),
        new("wp_viewport", 1, [
                new("destroy", ""),
                new("set_source", "ffff", null!, null!, null!, null!),
                new("set_destination", "ii", null!, null!),
            ], []),
        new("wp_fractional_scale_manager_v1", 1, [
                new("destroy", ""),
                new("get_fractional_scale", "no", "wp_fractional_scale_v1", "wl_surface"),
            ], []),
        new("wp_fractional_scale_v1", 1, [
                new("destroy", ""),
            ],
            [new("preferred_scale", "u", [null!])]),
        new("zwp_text_input_manager_v3", 1, [
                new("destroy", ""),
                new("get_text_input", "no", "zwp_text_input_v3", "wl_seat"),
            ], []),
        new("zwp_text_input_v3", 1, [
                new("destroy", ""),
                new("enable", ""),
                new("disable", ""),
                new("set_surrounding_text", "sii", null!, null!, null!),
                new("set_text_change_cause", "u", [null!]),
                new("set_content_type", "uu", null!, null!),
                new("set_cursor_rectangle", "iiii", null!, null!, null!, null!),
                new("commit", ""),
            ],
            [
                new("enter", "o", "wl_surface"),
                new("leave", "o", "wl_surface"),
                new("preedit_string", "?sii", null!, null!, null!),
                new("commit_string", "?s", [null!]),
                new("delete_surrounding_text", "uu", null!, null!),
                new("done", "u", [null!]),
            ]),
    ];

    /// <summary>
    /// Guards the lazy creation of _gemeinsam so that concurrent first callers build just one
    /// instance.
    /// </summary>
    private static readonly object Sperre = new();

    private static WaylandProtokoll? _gemeinsam;

    /// <summary>
    /// Maps an interface name to its natively allocated WlInterface, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, nint> _eigene = new(StringComparer.Ordinal);

    /// <summary>Das eine Verzeichnis des Prozesses — beim ersten Aufruf gebaut.</summary>
    public static WaylandProtokoll Gemeinsam(Func<string, nint> kern)
    {
        lock (Sperre)
        {
            // Only the first caller's kern is used; later calls return the existing instance and
            // ignore their argument.
            return _gemeinsam ??= new WaylandProtokoll(kern);
        }
    }

    /// <summary>
    /// Die Version, mit der ein Globales gebunden wird: hoechstens, was angeboten, gewollt und in der
    /// Tabelle beschrieben ist — mindestens aber 1.
    /// </summary>
    public static uint BindeVersion(uint angeboten, uint gewollt, int tabelle)
        => Math.Max(1u, Math.Min(Math.Min(angeboten, gewollt), (uint)Math.Max(tabelle, 0)));

    /// <summary>
    /// Baut jede Schnittstelle aus <see cref="Beschreibung"/> — zuerst alle leer, dann befuellt, damit
    /// sie einander werthaft benennen duerfen (die Typen stehen nur als Name; aufgeloest wird zuletzt,
    /// <c>wayland-client</c> wuerde ein noch nicht gebautes Ziel als <c>null</c> nehmen).
    /// </summary>
    public WaylandProtokoll(Func<string, nint> kern)
    {
        ArgumentNullException.ThrowIfNull(kern);
        foreach (var schnittstelle in Beschreibung)
        {
            // All blocks exist before any is filled, so a message can point at an interface
            // described later in the array, such as xdg_wm_base naming xdg_surface.
            _eigene[schnittstelle.Name] = (nint)NativeMemory.AllocZeroed((nuint)sizeof(WlInterface));
        }

        foreach (var schnittstelle in Beschreibung)
        {
            // The pointer was stored in the first pass; filling it in place keeps the address
            // other messages already point to.
            var wo = (WlInterface*)_eigene[schnittstelle.Name];
            wo->Name = Kopie(schnittstelle.Name);
            wo->Version = schnittstelle.Version;
            wo->AnzahlAnfragen = schnittstelle.Anfragen.Length;
            wo->Anfragen = Nachrichten(schnittstelle.Anfragen, kern);
            wo->AnzahlEreignisse = schnittstelle.Ereignisse.Length;
            wo->Ereignisse = Nachrichten(schnittstelle.Ereignisse, kern);
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for a name not in Beschreibung.
    /// </summary>
    public WlInterface* this[string name] => (WlInterface*)_eigene[name];

    private WlMessage* Nachrichten(Nachricht[] liste, Func<string, nint> kern)
    {
        // An empty list yields a null array, matching the count of 0 stored next to it.
        if (liste.Length == 0) return null;

        var ziel = (WlMessage*)NativeMemory.AllocZeroed((nuint)(sizeof(WlMessage) * liste.Length));
        for (var i = 0; i < liste.Length; i++)
        {
            var nachricht = liste[i];
            ziel[i].Name = Kopie(nachricht.Name);
            ziel[i].Signatur = Kopie(nachricht.Signatur);

            var anzahl = Argumente(nachricht.Signatur);
            // Catches a table entry whose signature and type list disagree, for example "iiii"
            // given three types, before a wrong table reaches libwayland.
            if (anzahl != nachricht.Typen.Length)
            {
                throw new InvalidOperationException(
                    $"{nachricht.Name}: {anzahl} Argumente in „{nachricht.Signatur}“, aber {nachricht.Typen.Length} Typen.");
            }

            // At least one slot is allocated even for zero arguments, so Typen is never a null
            // pointer.
            var typen = (WlInterface**)NativeMemory.AllocZeroed((nuint)(sizeof(nint) * Math.Max(anzahl, 1)));
            for (var j = 0; j < anzahl; j++)
            {
                // Null entries stay zero, meaning the argument carries no interface.
                if (nachricht.Typen[j] is not string benannt) continue;

                // Own interfaces win; other names such as wl_surface or wl_seat are looked up
                // through kern.
                typen[j] = (WlInterface*)(_eigene.TryGetValue(benannt, out nint eigene) ? eigene : kern(benannt));
            }

            ziel[i].Typen = typen;
        }
        return ziel;
    }

    /// <summary>
    /// Counts one argument per type letter, skipping the nullable marker, so "?sii" gives 3 and ""
    /// gives 0.
    /// </summary>
    public static int Argumente(string signatur)
    {
        var anzahl = 0;
        foreach (var zeichen in signatur)
        {
            if (zeichen is 'a' or 'f' or 'h' or 'i' or 'n' or 'o' or 's' or 'u') anzahl++;
        }
        return anzahl;
    }

    private static byte* Kopie(string text)
    {
        var bytes = Encoding.UTF8.GetByteCount(text);
        // One extra byte for the terminating zero, since the native side reads C strings; "pong"
        // takes 5 bytes.
        var ziel = (byte*)NativeMemory.Alloc((nuint)bytes + 1);
        // Writes exactly the counted bytes, leaving the final byte for the terminator set next.
        Encoding.UTF8.GetBytes(text.AsSpan(), new Span<byte>(ziel, bytes));
        ziel[bytes] = 0;
        return ziel;
    }
}
