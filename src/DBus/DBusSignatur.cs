/*
 * Checks D-Bus type signatures in one pass over a shared index: Typ consumes one complete type and
 * moves the index past it, recursing into array elements, struct members and dictionary entries
 * while counting depth. Every malformed case throws a DBusFormatException.
 */
using System;

namespace Wellavik.UI.Hosts.Linux.DBus;

/// <summary>Die Prüfung der Signaturen der Nachrichten: Länge, Schachtelung, einzelner Typ.</summary>
internal static class DBusSignatur
{
    /// <summary>Jede Signatur aus beliebig vielen Typen, auch die leere.</summary>
    public static void ValidiereAlle(ReadOnlySpan<char> signatur)
    {
        // The loop never runs on an empty signature, so "" passes, and "ii" passes as two types.
        if (signatur.Length > 255) throw new DBusFormatException("Signatur länger als 255 Zeichen.");
        int i = 0;
        while (i < signatur.Length) Typ(signatur, ref i, 0);
    }

    /// <summary>Exakt ein vollständiger Typ.</summary>
    public static void ValidiereEinen(ReadOnlySpan<char> signatur)
    {
        if (signatur.Length is 0 or > 255) throw new DBusFormatException("Signatur leer oder länger als 255 Zeichen.");
        int i = 0;
        Typ(signatur, ref i, 0);
        // For "ii", Typ stops at index 1, which is not the length 2, so this throws.
        if (i != signatur.Length) throw new DBusFormatException("Mehr als ein Typ in der Signatur.");
    }

    /// <summary>Rückt den Index über einen vollständigen Typ der Signatur hinweg.</summary>
    internal static void UeberspringeTyp(ReadOnlySpan<char> sig, ref int i)
    {
        // Only moves the index. For "a{sv}" from 0 it reads 'a', then '{', skips 's' and 'v', and
        // steps past '}' to end at 5. Any other character counts as one.
        char z = sig[i++];
        if (z == 'a')
        {
            UeberspringeTyp(sig, ref i);
            return;
        }
        if (z is '(' or '{')
        {
            char ende = z == '(' ? ')' : '}';
            while (sig[i] != ende) UeberspringeTyp(sig, ref i);
            i++;
        }
    }

    private static void Typ(ReadOnlySpan<char> s, ref int i, int tiefe)
    {
        if (i >= s.Length) throw new DBusFormatException("Signatur endet zu früh.");
        char z = s[i++];
        switch (z)
        {
        case 'a':
            // Arrays and structs stop at depth 32, and each level below them passes tiefe + 1.
            if (tiefe >= 32) throw new DBusFormatException("Zu tief verschachtelt.");
            // '{' is accepted only right after 'a', so a lone '{' reaches default and throws.
            if (i < s.Length && s[i] == '{') Eintrag(s, ref i, tiefe + 1);
            else Typ(s, ref i, tiefe + 1);
            return;
        case '(':
            if (tiefe >= 32) throw new DBusFormatException("Zu tief verschachtelt.");
            int felder = 0;
            while (i < s.Length && s[i] != ')')
            {
                Typ(s, ref i, tiefe + 1);
                felder++;
            }
            // Rejects "()" because it has no member, and "(ii" because it has no closing bracket.
            if (i >= s.Length || felder == 0) throw new DBusFormatException("Struktur leer oder ohne Ende in der Signatur.");
            i++;
            return;
        case 'b' or 'd' or 'g' or 'h' or 'i' or 'n' or 'o' or 'q' or 's' or 't' or 'u' or 'v' or 'x' or 'y':
            return;
        default:
            throw new DBusFormatException($"Unbekannte Art „{z}“ in der Signatur.");
        }
    }

    private static void Eintrag(ReadOnlySpan<char> s, ref int i, int tiefe)
    {
        if (tiefe >= 32) throw new DBusFormatException("Zu tief verschachtelt.");
        i++;
        // The key must be a basic type, so "a{vs}" throws. Any one type may follow as the value.
        if (i >= s.Length || s[i] is not ('b' or 'y' or 'n' or 'q' or 'i' or 'u' or 'x' or 't' or 'd' or 's' or 'o' or 'g' or 'h')) throw new DBusFormatException("Wörterbuchschlüssel ist kein einfacher Typ.");
        i++;
        Typ(s, ref i, tiefe + 1);
        if (i >= s.Length || s[i] != '}') throw new DBusFormatException("Wörterbucheintrag ohne Ende in der Signatur.");
        i++;
    }
}
