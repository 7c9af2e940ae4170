/*
 * Loads the Wayland client library and looks up the exported interface descriptors for the core
 * protocol objects this host uses, storing each as a pointer field. The constructor resolves every
 * descriptor through Hole, which throws InvalidOperationException on the first missing symbol,
 * while Adresse lets a caller probe a symbol and get 0 instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Lädt <c>libwayland-client</c> und löst die <c>_interface</c>-Symbole der
/// genutzten Kernschnittstellen auf.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class WaylandKern
{
    /// <summary>
    /// Handle from NativeLibrary.Load; both lookup methods resolve symbols against it, so it is set
    /// before the first Hole call.
    /// </summary>
    private readonly nint _bibliothek;

    /// <summary>
    /// Each pointer addresses a descriptor inside the loaded library's data, not a copy; a name
    /// such as "wl_surface" resolves the symbol wl_surface_interface.
    /// </summary>
    public unsafe WlInterface* Registry;
    public unsafe WlInterface* Compositor;
    public unsafe WlInterface* Surface;
    public unsafe WlInterface* Shm;
    public unsafe WlInterface* ShmPool;
    public unsafe WlInterface* Buffer;
    public unsafe WlInterface* Seat;
    public unsafe WlInterface* Pointer;
    public unsafe WlInterface* Keyboard;
    public unsafe WlInterface* Touch;
    public unsafe WlInterface* Output;
    public unsafe WlInterface* Callback;
    public unsafe WlInterface* DataDeviceManager;
    public unsafe WlInterface* DataDevice;
    public unsafe WlInterface* DataSource;
    public unsafe WlInterface* DataOffer;

    /// <summary>
    /// Lädt die Bibliothek und löst alle Schnittstellenzeiger auf.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Einer der genutzten Schnittstellenrümpfe fehlt.
    /// </exception>
    public unsafe WaylandKern()
    {
        // Throws DllNotFoundException if the library cannot be loaded, before any descriptor field
        // is assigned.
        _bibliothek = NativeLibrary.Load("libwayland-client.so.0");
        Registry = Hole("wl_registry");
        Compositor = Hole("wl_compositor");
        Surface = Hole("wl_surface");
        Shm = Hole("wl_shm");
        ShmPool = Hole("wl_shm_pool");
        Buffer = Hole("wl_buffer");
        Seat = Hole("wl_seat");
        Pointer = Hole("wl_pointer");
        Keyboard = Hole("wl_keyboard");
        Touch = Hole("wl_touch");
        Output = Hole("wl_output");
        Callback = Hole("wl_callback");
        DataDeviceManager = Hole("wl_data_device_manager");
        DataDevice = Hole("wl_data_device");
        DataSource = Hole("wl_data_source");
        DataOffer = Hole("wl_data_offer");
    }

    /// <summary>
    /// Adresse eines exportierten Rumpfsymbols oder <c>0</c> für unbekannte Schnittstellen.
    /// </summary>
    /// <param name="name">Schnittstellenname ohne <c>_interface</c></param>
    /// <returns>Symboladresse oder <c>0</c></returns>
    public nint Adresse(string name)
    {
        return NativeLibrary.TryGetExport(_bibliothek, name + "_interface", out var adresse)
            ? adresse
            : 0;
    }

    private unsafe WlInterface* Hole(string name)
    {
        var adresse = Adresse(name);
        return adresse != 0
            ? (WlInterface*)adresse
            : throw new InvalidOperationException("libwayland-client exportiert " + name + "_interface nicht.");
    }
}
