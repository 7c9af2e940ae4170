using System;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Liest in das Ziel und meldet die Zahl der gelesenen Bytes.
/// </summary>
internal delegate int RohrLese(Span<byte> ziel);

/// <summary>
/// Durchsucht einen Puffer und meldet eine Zahl; ob er übergelaufen ist,
/// steht im Ausgabewert.
/// </summary>
internal delegate int TextSuche(Span<byte> puffer, out bool ueberlauf);
