/*
 * Mirrors XShmSegmentInfo in sequential layout, so it can be passed by pointer to MIT-SHM calls.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>Ein geteilter Speicherabschnitt (<c>XShmSegmentInfo</c>).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XShmSegment
{
    public nuint Segment;
    public int Kennung;
    public nint Adresse;
    public int NurLesen;
}
