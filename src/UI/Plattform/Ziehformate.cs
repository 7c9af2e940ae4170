using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Zwischen <see cref="DataObject"/> und den MIME-Typen (bei X11 auch den Atomnamen) beim Ziehen und Ablegen.</summary>
public static class Ziehformate
{
    /// <summary>Die Namen von UTF-8-Text; hält ein DataObject einen, bietet es alle an.</summary>
    private static readonly string[] Utf8Text = ["text/plain;charset=utf-8", "UTF8_STRING", "text/plain"];

    /// <summary>Die gelesenen Typen, der liebste zuerst.</summary>
    private static readonly string[] Vorrang = ["text/uri-list", .. Utf8Text];

    /// <summary>Die Typen, die die Daten anbieten.</summary>
    public static IEnumerable<string> Angeboten(DataObject daten)
    {
        var formate = daten.Formate.ToList();
        return formate.Any(Utf8Text.Contains) ? formate.Union(Utf8Text) : formate;
    }

    /// <summary>Der Inhalt zu einem Typ; ein Textname liefert auch den Text, der unter einem anderen steht.</summary>
    public static byte[]? Inhalt(DataObject daten, string mime) =>
        daten.Hole(mime) ?? (Utf8Text.Contains(mime) ? Utf8Text.Select(daten.Hole).FirstOrDefault(b => b != null) : null);

    /// <summary>Der liebste der angebotenen Typen, die gelesen werden; <c>null</c>, wenn keiner dabei ist.</summary>
    public static string? Bester(IEnumerable<string> typen)
    {
        var angeboten = typen.ToHashSet(StringComparer.Ordinal);
        return Vorrang.FirstOrDefault(angeboten.Contains);
    }

    /// <summary>Ein DataObject aus gelesenen Inhalten je Typ.</summary>
    public static DataObject AusTypen(Dictionary<string, byte[]> inhalt)
    {
        var daten = new DataObject();
        foreach (var (typ, wert) in inhalt) daten.Setze(typ, wert);
        return daten;
    }
}
