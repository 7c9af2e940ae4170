namespace Wellavik.UI.Hosts.Linux;

// Bindet den Host an den Thread, der den Wächter erzeugt hat; ein Aufruf von einem
// anderen Thread wirft.
internal sealed class ThreadWaechter
{
	/// <summary>
	/// The owner is set when the object is built, not on first use, so it must be created on the
	/// host's thread.
	/// </summary>
	private readonly int _besitzer = Environment.CurrentManagedThreadId;

	public void Pruefe()
	{
		if (Environment.CurrentManagedThreadId != _besitzer)
		{
			throw new InvalidOperationException("Der Host gehört dem Thread, der ihn zuerst benutzt hat.");
		}
	}
}

// Zählt X-Protokollfehler. Ein Auftrag nimmt vorher eine Marke und verwirft seine
// Antwort, wenn seitdem ein Fehler aufgelaufen ist.
internal static class X11Fehler
{
	private static int _zaehler;

	/// <summary>
	/// The counter is shared by all threads; reads are volatile and increments atomic. Any error on
	/// any thread invalidates every open mark, and wrap-around still compares unequal.
	/// </summary>
	public static int Anzahl => Volatile.Read(ref _zaehler);

	public static void Zaehle() => Interlocked.Increment(ref _zaehler);

	// Wann der eigene Auftrag begann.
	public static int Marke() => Anzahl;

	// Ob ein X-Protokollfehler aufgelaufen ist, seit Marke() aufgenommen wurde.
	public static bool Seit(int marke) => Anzahl != marke;
}
