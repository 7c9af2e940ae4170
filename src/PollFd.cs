using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Ein Eintrag für poll(2): der Handgriff, die erwarteten und die eingetretenen Ereignisse.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PollFd
{
    /// <summary>
    /// The field order and sizes must match struct pollfd because the array is handed to poll
    /// directly.
    /// </summary>
    public int Fd;
    public short Events;
    public short Revents;

    /// <summary>
    /// These values match POLLIN, POLLERR and POLLHUP from poll(2).
    /// </summary>
    public const short Lesbar = 0x0001;
    public const short Fehler = 0x0008;
    public const short Aufgelegt = 0x0010;
    /// <summary>Lesbar, POLLERR oder POLLHUP — die beiden letzten auch ungefragt gesetzt.</summary>
    public readonly bool Bereit => (Revents & (Lesbar | Fehler | Aufgelegt)) != 0;
}
