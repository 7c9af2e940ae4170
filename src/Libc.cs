using System;

using System.Runtime.InteropServices;

using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Generierte P/Invoke-Aufrufe gegen die libc.</summary>

[SupportedOSPlatform("linux")]

internal static unsafe partial class Libc

{

    /// <summary>
    /// The name is passed unversioned to the native library loader, which resolves it to the
    /// platform's C runtime.
    /// </summary>
    private const string Bibliothek = "libc";



    /// <summary><c>EFD_CLOEXEC</c>.</summary>

    public const int EfdCloexec = 0x0008_0000;



    /// <summary><c>EFD_NONBLOCK</c>.</summary>

    public const int EfdNonblock = 0x0000_0800;



    /// <summary><c>MFD_CLOEXEC</c>.</summary>

    public const int MfdCloexec = 0x0000_0001;



    /// <summary><c>MFD_CLOEXEC</c> als Schalter für <see cref="MemfdCreate"/>.</summary>
    public const uint MFD_CLOEXEC = MfdCloexec;



    /// <summary><c>POLLIN</c>.</summary>
    public const short PollIn = PollFd.Lesbar;



    /// <summary><c>O_CLOEXEC</c>.</summary>

    public const int OCloexec = 0x0008_0000;



    /// <summary><c>O_NONBLOCK</c>.</summary>

    public const int ONonblock = 0x0000_0800;



    /// <summary><c>PROT_READ</c>.</summary>

    public const int ProtRead = 0x1;



    /// <summary><c>PROT_WRITE</c>.</summary>

    public const int ProtWrite = 0x2;



    /// <summary><c>MAP_SHARED</c>.</summary>

    public const int MapShared = 0x01;



    /// <summary><c>MAP_FAILED</c>: <c>(void *)-1</c>.</summary>

    public static readonly nint MapFailed = -1;



    /// <summary><c>IPC_PRIVATE</c>.</summary>

    public const int IpcPrivate = 0;



    /// <summary><c>IPC_CREAT</c>.</summary>

    public const int IpcCreat = 0x200;



    /// <summary><c>IPC_RMID</c>.</summary>

    public const int IpcRmid = 0;



    /// <summary><c>EINTR</c>.</summary>

    public const int Eintr = 4;



    /// <summary><c>EAGAIN</c>.</summary>

    public const int Eagain = 11;



    /// <summary><c>SOL_SOCKET</c>.</summary>

    public const int SolSocket = 1;



    /// <summary><c>SCM_RIGHTS</c>.</summary>

    public const int ScmRights = 1;



    /// <summary><c>MSG_DONTWAIT</c>.</summary>

    public const int MsgDontwait = 0x40;



    /// <summary><c>MSG_NOSIGNAL</c>.</summary>

    public const int MsgNosignal = 0x4000;



    /// <summary><c>SEEK_SET</c>.</summary>

    public const int SeekSet = 0;



    /// <summary><c>getuid(2)</c>.</summary>

    ///
    /// <returns>Die UID des Aufrufers.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "getuid")]

    public static partial uint Getuid();



    /// <summary><c>poll(2)</c>.</summary>

    ///
    /// <param name="fds">Die Wartemenge.</param>

    /// <param name="anzahl">Wieviele <paramref name="fds"/>-Plätze gelten.</param>

    /// <param name="zeitlimit">Frist in Millisekunden; -1 bedeutet unbeschränkt.</param>

    /// <returns>Zahl der Plätze mit Ereignis; 0 bei Fristende; -1 bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "poll", SetLastError = true)]

    public static partial int Poll(PollFd* fds, nuint anzahl, int zeitlimit);



    /// <summary><c>eventfd(2)</c>.</summary>

    ///
    /// <param name="anfang">Anfangszählerstand.</param>

    /// <param name="flags">Zusammengesetzter Schalter.</param>

    /// <returns>Der Deskriptor, oder <c>-1</c> mit gesetztem Fehlerzustand.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "eventfd", SetLastError = true)]

    public static partial int Eventfd(uint anfang, int flags);



    /// <summary><c>read(2)</c>.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="puffer">Der Ziel-Puffer.</param>

    /// <param name="anzahl">Höchstzahl Bytes.</param>

    /// <returns>Gelesene Bytes; <c>0</c> bei Ende der Verbindung; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "read", SetLastError = true)]

    public static partial nint Read(int fd, void* puffer, nuint anzahl);



    /// <summary><c>write(2)</c>.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="puffer">Der Quell-Puffer.</param>

    /// <param name="anzahl">Zahl der Bytes.</param>

    /// <returns>Geschriebene Bytes; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "write", SetLastError = true)]

    public static partial nint Write(int fd, void* puffer, nuint anzahl);



    /// <summary><c>close(2)</c>.</summary>

    ///
    /// <param name="fd">Der freizugebende Deskriptor.</param>

    /// <returns><c>0</c> bei Erfolg; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "close", SetLastError = true)]

    public static partial int Close(int fd);



    /// <summary><c>sendmsg(2)</c>: der einzige Weg, einen Deskriptor zu schicken.</summary>

    ///
    /// <param name="fd">Der Deskriptor, über den geschickt wird.</param>

    /// <param name="nachricht">Der Sammelkopf mit Daten und Zusatz.</param>

    /// <param name="flags">Schalter; <see cref="MsgNosignal"/> gegen <c>SIGPIPE</c>.</param>

    /// <returns>Geschriebene Bytes; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "sendmsg", SetLastError = true)]

    public static partial nint SendMsg(int fd, Msghdr* nachricht, int flags);



    /// <summary><c>lseek(2)</c>.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="versatz">Der Versatz; <c>0</c> mit <see cref="SeekSet"/> holt ihn zurück.</param>

    /// <param name="woher">Der Bezug.</param>

    /// <returns>Der neue Versatz; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "lseek", SetLastError = true)]

    public static partial long Lseek(int fd, long versatz, int woher);



    /// <summary><c>pipe2(2)</c>.</summary>

    ///
    /// <param name="fds">Puffer für zwei Deskriptoren.</param>

    /// <param name="flags">Schalter.</param>

    /// <returns><c>0</c> bei Erfolg; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "pipe2", SetLastError = true)]

    public static partial int Pipe2(int* fds, int flags);



    /// <summary><c>memfd_create(2)</c>.</summary>

    ///
    /// <param name="name">Ein nullterminierter Name in UTF-8.</param>

    /// <param name="flags">Schalter.</param>

    /// <returns>Der Deskriptor, oder <c>-1</c> mit gesetztem Fehlerzustand.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "memfd_create", SetLastError = true)]

    public static partial int Memfd(byte* name, uint flags);



    /// <summary><see cref="Memfd"/> mit einem Namen als Zeichenkette; der Fehlerzustand bleibt für <see cref="Marshal.GetLastPInvokeError"/>.</summary>
    public static int MemfdCreate(string name, uint flags)
    {
        fixed (byte* n = System.Text.Encoding.UTF8.GetBytes(name + "\0"))
            return Memfd(n, flags);
    }



    /// <summary><c>ftruncate(2)</c>.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="laenge">Die gewünschte Länge in Bytes.</param>

    /// <returns><c>0</c> bei Erfolg; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "ftruncate", SetLastError = true)]

    public static partial int Ftruncate(int fd, long laenge);



    /// <summary><c>mmap(2)</c>.</summary>

    ///
    /// <param name="adresse">Die Wunschadresse; <c>0</c> überlässt den Zuschlag dem Betriebssystem.</param>

    /// <param name="laenge">Die Länge in Bytes.</param>

    /// <param name="schutz">Der Schutz.</param>

    /// <param name="flags">Nebenbedingungen.</param>

    /// <param name="fd">Der unterlegte Deskriptor.</param>

    /// <param name="versatz">Der Versatz im Träger.</param>

    /// <returns>Die Adresse, oder <see cref="MapFailed"/> mit gesetztem Fehlerzustand.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "mmap", SetLastError = true)]

    public static partial nint Mmap(nint adresse, nuint laenge, int schutz, int flags, int fd, long versatz);



    /// <summary><c>munmap(2)</c>.</summary>

    ///
    /// <param name="adresse">Die zurückzugebende Adresse.</param>

    /// <param name="laenge">Die Länge.</param>

    /// <returns><c>0</c> bei Erfolg; <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "munmap", SetLastError = true)]

    public static partial int Munmap(nint adresse, nuint laenge);



    /// <summary><c>shmget(2)</c>.</summary>

    ///
    /// <param name="schluessel">Der Schlüssel; <see cref="IpcPrivate"/> bedeutet: würfeln.</param>

    /// <param name="groesse">Die Länge des Segments.</param>

    /// <param name="flags">Die Rechte und der Anlegeschalter.</param>

    /// <returns>Die Kennung, oder <c>-1</c> bei Fehler.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "shmget", SetLastError = true)]

    public static partial int Shmget(int schluessel, nuint groesse, int flags);



    /// <summary><c>shmat(2)</c>: das Segment einblenden.</summary>

    ///
    /// <param name="kennung">Die Kennung aus <see cref="Shmget"/>.</param>

    /// <param name="adresse">Die Wunschadresse; <c>0</c> lässt den Zuschlag frei.</param>

    /// <param name="flags">Die Schalter.</param>

    /// <returns>Die Adresse, oder <see cref="MapFailed"/>.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "shmat", SetLastError = true)]

    public static partial nint Shmat(int kennung, nint adresse, int flags);



    /// <summary><c>shmdt(2)</c>.</summary>

    ///
    /// <param name="adresse">Die eingehängte Adresse.</param>

    /// <returns><c>0</c> bei Erfolg.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "shmdt", SetLastError = true)]

    public static partial int Shmdt(nint adresse);



    /// <summary><c>shmctl(2)</c>: die Freigabe.</summary>

    ///
    /// <param name="kennung">Die Kennung.</param>

    /// <param name="befehl">Der Befehl; <see cref="IpcRmid"/> gibt frei.</param>

    /// <param name="puffer">Ein Statusziel; beim Freigeben ohne Bedeutung.</param>

    /// <returns><c>0</c> bei Erfolg.</returns>

    [LibraryImport(Bibliothek, EntryPoint = "shmctl", SetLastError = true)]

    public static partial int Shmctl(int kennung, int befehl, nint puffer);



    /// <summary>Der Zählstand seit dem Systemstart in Millisekunden.</summary>

    public static long Jetzt => Environment.TickCount64;



    /// <summary>Liest den Deskriptor bis zum Ende oder bis zur Obergrenze.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="max">Die Obergrenze der gesammelten Bytes.</param>

    /// <returns>Alles Gelesene.</returns>

    public static byte[] LeseAlles(int fd, int max)

    {

        // The first buffer is capped at 64 KiB so a large max does not allocate up front. With max
        // 0 the buffer is empty, the loop never runs and an empty array comes back.
        var puffer = new byte[Math.Min(max, 65536)];

        var zahl = 0;



        // Collects until max bytes, end of stream, or a non-EINTR error. On error, whatever was
        // already read is still returned.
        while (zahl < max)

        {

            // The buffer grows only when full, doubling up to max. For max 200000 the sizes are
            // 65536, 131072, then 200000. Growing before the read keeps the requested count above
            // zero while zahl < max.
            if (zahl == puffer.Length)
                Array.Resize(ref puffer, (int)Math.Min(puffer.Length * 2L, max));



            // The read goes straight into the free tail of the buffer at offset zahl, so no copy
            // is needed.
            nint gelesen;
            fixed (byte* i = &puffer[zahl])
                gelesen = Read(fd, i, (nuint)(puffer.Length - zahl));



            // A positive count advances, zero means end of stream, and EINTR retries. Any other
            // errno, including EAGAIN on a non-blocking fd, stops the loop.
            if (gelesen > 0)
                zahl += (int)gelesen;

            else if (gelesen == 0)
                break;

            else if (Marshal.GetLastPInvokeError() != Eintr)
                break;
        }



        // This trims the array to the bytes actually read, so callers can rely on Length.
        Array.Resize(ref puffer, zahl);
        return puffer;
    }



    /// <summary>Wie <see cref="LeseAlles"/>, aber nur innerhalb der Frist.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="max">Die Obergrenze.</param>

    /// <param name="fristMs">Die Frist in Millisekunden.</param>

    /// <returns>Die gelesenen Bytes.</returns>

    public static byte[] LeseMitFrist(int fd, int max, int fristMs)
        => Rohrleitung.Lese(
            ms =>
            {
                // Events 1 is POLLIN, so only readability of this one descriptor is waited on.
                var eintrag = new PollFd { Fd = fd, Events = 1 };

                var bereit = Poll(&eintrag, 1, ms);

                // This lambda's result codes are 1 for ready, 0 for deadline passed, -1 for
                // interrupted and -2 for any other poll error. The read lambda below uses the same
                // -1/-2 split.
                if (bereit > 0)
                    return 1;

                if (bereit == 0)
                    return 0;

                // EINTR is reported separately from other errors because it is the only
                // recoverable poll failure here.
                return Marshal.GetLastPInvokeError() == Eintr
                    ? -1
                    : -2;
            },
            ziel =>
            {
                nint gelesen;

                // The slice is pinned only for the duration of the native read.
                fixed (byte* i = &ziel.GetPinnableReference())
                    gelesen = Read(fd, i, (nuint)ziel.Length);



                // Zero is passed through unchanged and marks end of stream, as distinct from the
                // negative error codes.
                if (gelesen >= 0)
                    return (int)gelesen;

                return Marshal.GetLastPInvokeError() == Eintr
                    ? -1
                    : -2;
            },
            max,
            fristMs,
            () => Environment.TickCount64);



    /// <summary>Schreibt bis zum letzten Byte, mit der Wiederholung bei einem Unterbruch.</summary>

    ///
    /// <param name="fd">Der Deskriptor.</param>

    /// <param name="daten">Die zu schreibenden Bytes.</param>

    /// <returns><c>true</c>, wenn alles geschrieben ist; <c>false</c> bei einem fehlgeschlagenen Schreiben.</returns>

    public static bool SchreibeAlles(int fd, ReadOnlySpan<byte> daten)

    {

        // The loop ends only when every byte is written or a write fails, so partial writes are
        // resumed from where they stopped.
        while (!daten.IsEmpty)
        {
            nint geschrieben;

            fixed (byte* i = &daten.GetPinnableReference())
                geschrieben = Write(fd, i, (nuint)daten.Length);



            // The span is advanced by the count actually written. For 10 bytes with a first write
            // of 4, the next call writes the remaining 6.
            if (geschrieben > 0)
                daten = daten[(int)geschrieben..];

            else if (geschrieben == 0 || Marshal.GetLastPInvokeError() != Eintr)
                return false;
        }



        // An empty input returns true without any write call.
        return true;
    }
}
