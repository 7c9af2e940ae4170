using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Was ein Fenster über seine Texteingabe meldet.</summary>
/// <param name="Aktiv">Ob ein Eingabefeld den Fokus hat.</param>
/// <param name="ImeErlaubt">Ob eine Eingabemethode es beschreiben darf.</param>
/// <param name="Caret">Die Einfügemarke in Fenstereinheiten.</param>
public readonly record struct TexteingabeZustand(bool Aktiv, bool ImeErlaubt, Rect Caret);
