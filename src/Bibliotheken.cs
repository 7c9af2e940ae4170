using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Einrichtung der Bibliothekssuche der Linux-PInvokes: die Namen, die die PInvokes nennen
/// (`libc`, `libwayland-client` …), werden auf die üblichen Dateinamen der Bibliotheken abgebildet.
/// </summary>
internal static class Bibliotheken
{
    private static int _eingerichtet;

    /// <summary>
    /// Die Dateinamen, unter denen eine Bibliothek der Reihe nach gesucht wird; für unbekannte Namen keine.
    /// </summary>
    public static string[] Kandidaten(string name) => name switch
    {
        // glibc und musl (x86_64, aarch64)
        "libc" => new[] { "libc.so.6", "libc.musl-x86_64.so.1", "libc.musl-aarch64.so.1", "libc.so" },
        "libwayland-client" => new[] { "libwayland-client.so.0", "libwayland-client.so" },
        "libwayland-cursor" => new[] { "libwayland-cursor.so.0", "libwayland-cursor.so" },
        "libxkbcommon" => new[] { "libxkbcommon.so.0", "libxkbcommon.so" },
        "libX11" => new[] { "libX11.so.6", "libX11.so" },
        "libXext" => new[] { "libXext.so.6", "libXext.so" },
        "libXcursor" => new[] { "libXcursor.so.1", "libXcursor.so" },
        _ => System.Array.Empty<string>(),
    };

    /// <summary>Den Auflöser einrichten (je Programmlauf einmal); wirkt auf die PInvokes <b>dieser</b> Assembly.</summary>
    public static void Richte()
    {
        // Interlocked ensures a single registration; a second SetDllImportResolver for the same
        // assembly would throw.
        if (Interlocked.Exchange(ref _eingerichtet, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(typeof(Bibliotheken).Assembly, Loese);
    }

    private static nint Loese(string name, Assembly assembly, DllImportSearchPath? suchpfad)
    {
        foreach (var kandidat in Kandidaten(name))
            if (NativeLibrary.TryLoad(kandidat, out var ziel)) return ziel;
        // Returning 0 hands the name back to the runtime's default search.
        return 0; // nicht gefunden: die Standard-Suche bleibt
    }
}
