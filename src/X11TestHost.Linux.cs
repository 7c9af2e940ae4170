using Wellavik.UI.Controls;
using Wellavik.UI.Hosts;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Linux;

/// <summary>
/// Die Darstellung des Systems als Wert und als Abo: X11 selbst unterrichtet einen nicht ueber ihren
/// Wechsel, daher wird sie im Hintergrund gelesen und nur bei einer Abweichung auf dem UI-Thread an
/// den Abonnenten getragen.
/// </summary>
internal sealed class DarstellungsAbo
{
	/// <summary>
	/// Written only on the UI thread; the background callback reads through this delegate but never
	/// touches the other fields.
	/// </summary>
	private System.Func<SystemDarstellung> _lese;
	private System.Action<System.Action> _imHintergrund;
	private System.Action<System.Action> _aufUiThread;
	private System.Action<SystemDarstellung> _geaendert;
	private SystemDarstellung? _aktuell;
	private bool _laeuft;

	public DarstellungsAbo(System.Func<SystemDarstellung> lese, System.Action<System.Action> imHintergrund, System.Action<System.Action> aufUiThread, System.Action<SystemDarstellung> geaendert)
	{
		_lese = lese;
		_imHintergrund = imHintergrund;
		_aufUiThread = aufUiThread;
		_geaendert = geaendert;
	}

	public SystemDarstellung? Aktuell => _aktuell;

	/// <summary>Setzt den Zwischenstand beim Start, ohne ein Ereignis auszuloesen.</summary>
	public SystemDarstellung Setze(SystemDarstellung wert) => _aktuell = wert;

	/// <summary>Tragt eine neue Darstellung ein; gibt <c>true</c> genau bei einer Abweichung.</summary>
	public bool Uebernimm(SystemDarstellung neu)
	{
		// While nothing has been set yet, any value differs from null, so the first value taken
		// over raises the event.
		if (_aktuell == neu) return false;
		_aktuell = neu;
		// The stored value is updated before the subscriber runs, so a subscriber reading Aktuell
		// sees the new value.
		_geaendert(neu);
		return true;
	}

	/// <summary>Fordert die Darstellung an, sofern keine frühere Anforderung noch laeuft.</summary>
	public void Pruefe()
	{
		// Keeps at most one read in flight; calls arriving while a read runs are dropped, not
		// queued.
		if (_laeuft) return;
		_laeuft = true;
		_imHintergrund(() =>
		{
			SystemDarstellung? gelesen = null;
			// A failing read is swallowed so that the flag below is still reset; otherwise Pruefe
			// would never read again.
			try { gelesen = _lese(); } catch (System.Exception) { }
			_aufUiThread(() =>
			{
				// Reset on the UI thread, the same thread that sets it, so the flag needs no lock.
				_laeuft = false;
				// A failed read leaves the current value and raises nothing.
				if (gelesen is { } wert) Uebernimm(wert);
			});
		});
	}
}
