using System;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>
/// Der Bytestrom zum Bus. Senden und Empfangen geben die Zahl der Bytes, 0 für später nochmal und -1 für
/// einen Fehler oder das Ende.
/// </summary>
internal interface IDBusStrom : IDisposable
{
    /// <summary>Ob der Strom Deskriptoren mitnehmen kann.</summary>
    bool KannDeskriptoren { get; }

    int Fd { get; }

    int Sende(ReadOnlySpan<byte> daten);

    /// <summary>Sendet die Bytes; die Deskriptoren gehen mit dem ersten Byte.</summary>
    int SendeMitDeskriptoren(ReadOnlySpan<byte> daten, ReadOnlySpan<int> deskriptoren);

    int Empfange(Span<byte> ziel);
}
