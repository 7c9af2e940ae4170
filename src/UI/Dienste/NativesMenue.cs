using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Macht aus einem Menü einen Plan nummerierter Einträge für native Menüs.</summary>
public static class NativesMenue
{
    /// <summary>Der Plan des Menüs; die Nummern zählen ab 1 der Tiefe nach, gleich gebaute Menüs bekommen gleiche Nummern.</summary>
    public static IReadOnlyList<NativerMenueeintrag> Aus(ContextMenu? menue)
    {
        int naechste = 1;
        IReadOnlyList<NativerMenueeintrag> Plane(List<MenuItem> eintraege)
        {
            var plan = new List<NativerMenueeintrag>(eintraege.Count);
            foreach (var eintrag in eintraege)
            {
                int id = naechste++;
                plan.Add(new NativerMenueeintrag(id, eintrag, Plane(eintrag.Items)));
            }

            return plan;
        }

        return menue is null ? [] : Plane(menue.Items);
    }

    /// <summary>Sucht den Eintrag mit der Nummer, der Tiefe nach.</summary>
    public static NativerMenueeintrag? Finde(IReadOnlyList<NativerMenueeintrag> plan, int id)
    {
        foreach (var eintrag in plan)
        {
            if (eintrag.Id == id)
            {
                return eintrag;
            }

            if (Finde(eintrag.Unter, id) is { } tiefer)
            {
                return tiefer;
            }
        }

        return null;
    }
}
