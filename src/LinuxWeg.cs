namespace Wellavik.UI.Hosts.Linux;

/// <summary>Der Weg zum Bildschirm, den unser Programm auf Linux und BSD wählt.</summary>
public enum LinuxWeg : byte
{
    /// <summary>
    /// Zero means no display path was chosen.
    /// </summary>
    Keiner = 0,
    Wayland = 1,
    X11 = 2,
}
