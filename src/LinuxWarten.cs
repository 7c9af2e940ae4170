/*
 * Wraps an eventfd counter so a poll-based wait can be woken. Wecke adds 1 to the counter, which
 * makes WeckFd readable, and LeereWecker reads it back to zero; Warte is a plain poll over the
 * caller's set.
 */
using System;

using System.Runtime.InteropServices;

using System.Runtime.Versioning;



namespace Wellavik.UI.Hosts.Linux;

/// <summary>libc-basierter Wartemechanismus mit einem eventfd-Wecker.</summary>

[SupportedOSPlatform("linux")]

internal sealed class LinuxWarten : ISystemWarten, IDisposable

{

    private int _fd;



    /// <summary>Legt den Wecker an.</summary>

    public LinuxWarten()

    {

        Bibliotheken.Richte();

        // Non-blocking, so LeereWecker returns at once with EAGAIN when nothing is pending instead
        // of hanging.
        _fd = Libc.Eventfd(0, Libc.EfdCloexec | Libc.EfdNonblock);



        if (_fd < 0)
            throw new InvalidOperationException($"eventfd ist gescheitert (errno {Marshal.GetLastPInvokeError()}).");

    }



    /// <summary>Der Deskriptor des Weckers.</summary>

    public int WeckFd => _fd;



    /// <inheritdoc />

    public unsafe int Warte(Span<PollFd> fds, int zeitlimit)

    {

        fixed (PollFd* i = &fds.GetPinnableReference())
            return Libc.Poll(i, (nuint)fds.Length, zeitlimit);
    }



    /// <inheritdoc />

    public unsafe void Wecke()

    {

        ulong eins = 1;

        // eventfd accepts only 8-byte writes.
        Libc.Write(_fd, &eins, 8);

    }



    /// <inheritdoc />

    public unsafe void LeereWecker()

    {

        ulong zahl;

        // One read returns the summed count and resets it, so several Wecke calls are cleared
        // together.
        Libc.Read(_fd, &zahl, 8);

    }



    /// <summary>Gibt den Wecker frei.</summary>

    public void Dispose()

    {

        if (_fd < 0)
            return;

        Libc.Close(_fd);

        // -1 makes a second Dispose return early.
        _fd = -1;

    }

}
