namespace Wellavik.UI.Hosts.Linux;

/// <summary>Die Umgebung, die der Benutzer verwendet, von unserem Standpunkt aus.</summary>
internal enum LinuxDesktop : byte
{
    /// <summary>
    /// Zero means no known desktop was detected.
    /// </summary>
    Unbekannt = 0,
    /// <summary>GNOME, GTK.</summary>
    Gnome = 1,
    /// <summary>KDE, Qt.</summary>
    Kde = 2,
}
