using System;

namespace Wellavik.UI;

/// <summary>Die Anwendung: was über ihren Lauf hinweg gilt.</summary>
public static class Anwendung
{
    /// <summary>
    /// Meldet eine Ausnahme, die das Programm nicht beenden soll, auf der Fehlerausgabe.
    /// </summary>
    /// <returns>Immer true: die Ausnahme ist gemeldet und gilt als behandelt.</returns>
    public static bool MeldeAusnahme(Exception fehler)
    {
        Console.Error.WriteLine(fehler);
        return true;
    }
}
