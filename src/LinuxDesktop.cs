namespace Wellavik.UI.Hosts.Linux;

/// <summary>Die Umgebung, die der Benutzer verwendet, von unserem Standpunkt aus.</summary>
internal enum LinuxDesktop : byte
{
    /// <summary>
    /// Zero means no known desktop was detected.
    /// </summary>
    Unbekannt = 0,
    Gnome = 1,
    Kde = 2,
}
