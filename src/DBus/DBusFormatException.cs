using System;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Eine Nachricht oder Signatur, die sich nicht lesen oder schreiben lässt.</summary>
internal sealed class DBusFormatException : Exception
{
    /// <summary>
    /// Thrown for writes over the size limit as well as for bad signatures.
    /// </summary>
    public DBusFormatException(string nachricht) : base(nachricht) { }
}
