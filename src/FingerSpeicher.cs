using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Linux;

// Begrenzte Tabelle der Fingerlagen je Kennung; ohne Plattformaufruf und ohne
// ungebundenes Wachstum.
internal sealed class FingerSpeicher
{
	public const int Max = 32;

	private readonly Dictionary<int, Point> _lagen = new();

	public int Anzahl => _lagen.Count;

	public Point Lage(int id) => _lagen.GetValueOrDefault(id);

	// Bereits erkannte Finger bleiben aktualisierbar; ein neuer wird in der gefüllten
	// Tabelle still weggelassen.
	public void Merke(int id, Point lage)
	{
		// Entries are limited to 32 ids; a 33rd new id is dropped until Vergiss frees a slot. A
		// missing id reads as default(Point).
		if (_lagen.Count < Max || _lagen.ContainsKey(id)) _lagen[id] = lage;
	}

	public void Vergiss(int id) => _lagen.Remove(id);

	public void Leere() => _lagen.Clear();
}
