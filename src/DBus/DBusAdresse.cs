using System;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Die Busadressen, wie sie in <c>DBUS_SESSION_BUS_ADDRESS</c> stehen.</summary>
internal static class DBusAdresse
{
    /// <summary>
    /// Der Socketpfad des ersten <c>unix:</c>-Eintrags mit <c>path=</c> oder <c>abstract=</c> (dann mit
    /// führendem Nullzeichen); null, wenn keiner passt.
    /// </summary>
    public static string? UnixPfad(string? adressen)
    {
        if (adressen == null) return null;
        foreach (string eintrag in adressen.Split(';'))
        {
            if (!eintrag.StartsWith("unix:", StringComparison.Ordinal)) continue;
            foreach (string paar in eintrag.Substring(5).Split(','))
            {
                int gleich = paar.IndexOf('=');
                if (gleich < 0) continue;
                string wert = Uri.UnescapeDataString(paar.Substring(gleich + 1));
                switch (paar.Substring(0, gleich))
                {
                case "path": return wert;
                case "abstract": return "\0" + wert;
                }
            }
        }
        return null;
    }
}
