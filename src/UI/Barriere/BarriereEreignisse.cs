namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Ein neuer Stand des Baums und die Ereignisse, die zu ihm führten.</summary>
public delegate void BarriereEreignisse(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse);
