using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>
/// Verwahrt Ausnahmen, die nicht weiterfliegen dürfen (Rückrufe aus nativem Code, Quellen der Schleife,
/// Abonnenten), und wirft sie an einer sicheren Stelle erneut. Threadsicher.
/// </summary>
public static class Ausnahmefalle
{
    private static readonly Lock Sperre = new();
    private static readonly List<Exception> Ausstehend = new();

    /// <summary>Ob Ausnahmen auf ihren Wurf warten.</summary>
    public static bool HatAusstehende { get { lock (Sperre) return Ausstehend.Count > 0; } }

    /// <summary>Verwahrt eine Ausnahme bis zum nächsten <see cref="WirfAusstehende"/>.</summary>
    public static void Merke(Exception fehler)
    {
        ArgumentNullException.ThrowIfNull(fehler);
        lock (Sperre) Ausstehend.Add(fehler);
    }

    /// <summary>
    /// Wirft die verwahrten Ausnahmen und leert den Vorrat zuvor: eine mit ihrem ursprünglichen Stapel, mehrere
    /// als <see cref="AggregateException"/>. Ohne verwahrte geschieht nichts.
    /// </summary>
    public static void WirfAusstehende()
    {
        Exception[] fehler;
        lock (Sperre)
        {
            if (Ausstehend.Count == 0) return;
            fehler = Ausstehend.ToArray();
            Ausstehend.Clear();
        }
        if (fehler.Length == 1) ExceptionDispatchInfo.Throw(fehler[0]);
        throw new AggregateException(fehler);
    }

    /// <summary>Ruft jeden Abonnenten des Ereignisses; was einer wirft, wird verwahrt, und die übrigen kommen dennoch dran.</summary>
    public static void Rufe<T>(Action<T>? ereignis, T wert)
    {
        if (ereignis == null) return;
        foreach (var abonnent in ereignis.GetInvocationList())
        {
            try { ((Action<T>)abonnent)(wert); }
            catch (Exception e) { Merke(e); }
        }
    }
}
