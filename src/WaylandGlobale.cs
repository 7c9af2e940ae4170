namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die vom Compositor angekuendigten Globalen, nach ihrem Namen — hoechstens <see cref="Max"/> Stueck.
/// </summary>
internal sealed class WaylandGlobale
{
    /// <summary>
    /// Caps how many advertised globals are kept; a compositor announcing more than 256 distinct
    /// names gets the surplus refused.
    /// </summary>
    public const int Max = 256;

    private readonly Dictionary<uint, (string Schnittstelle, nint Proxy)> _liste = new();

    public int Anzahl => _liste.Count;

    /// <summary>Merkt sich ein Globales; ein neues wird abgewiesen, sobald die Liste voll ist.</summary>
    public bool Merke(uint name, string schnittstelle, nint proxy)
    {
        // A name already present may still be replaced when the list is full, so re-announcing a
        // known global never fails.
        if (_liste.Count >= Max && !_liste.ContainsKey(name)) return false;

        _liste[name] = (schnittstelle, proxy);
        return true;
    }

    /// <summary>Vergisst ein Globales und gibt zurueck, was dazu gemerkt war.</summary>
    public bool Entferne(uint name, out string schnittstelle, out nint proxy)
    {
        if (_liste.Remove(name, out var eintrag))
        {
            (schnittstelle, proxy) = eintrag;
            return true;
        }

        schnittstelle = "";
        proxy = 0;
        return false;
    }
}
