using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Ein Eintrag der Sendeliste (struct iovec): ein Teilstück des Puffers.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Iovec
{
    /// <summary>
    /// Field order and pointer-sized members must match the native struct iovec for sendmsg.
    /// </summary>
    public void* Basis;
    public nuint Laenge;
}

/// <summary>
/// Der Kopf einer Nachricht für sendmsg und recvmsg, in der Form von
/// struct msghdr.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Msghdr
{
    /// <summary>
    /// Layout must match native struct msghdr; padding after NameLaenge comes from sequential
    /// layout on 64-bit targets.
    /// </summary>
    public void* Name;
    public uint NameLaenge;
    public Iovec* Iov;
    public nuint IovLaenge;
    public void* Kontrolle;
    public nuint KontrolleLaenge;
    public int Flags;
}
