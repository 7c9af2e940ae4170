/*
 * Message type byte from the D-Bus header; zero marks an invalid message.
 */
namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Nachrichtenart einer D-Bus-Nachricht.</summary>
internal enum DBusArt : byte
{
    Ungueltig = 0,
    Methode = 1,
    Antwort = 2,
    Fehler = 3,
    Signal = 4,
}
