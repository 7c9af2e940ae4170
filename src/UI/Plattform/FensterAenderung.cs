using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Eine Änderung an einem Fenster, mit Größe und Maßstab danach.</summary>
public readonly record struct FensterAenderung(FensterAenderungsArt Art, Size Groesse, double Skalierung);
