using System.Collections.Generic;
using Wellavik.UI;

namespace Wellavik.UI.Hosts.Linux.DBus
{
	/// <summary>
	/// Die Verbindung zum Bus: die Nachrichten gehen über <see cref="IDBusStrom"/>. Der Strom liegt am Schleifenfaden.
	/// </summary>
	internal sealed class DBusVerbindung : ISchleifenQuelle, System.IDisposable
	{
		public const int MaxOffen=1024;
		public const int MaxEmpfang=4<<20;
		public const int MaxAusgang=16<<20;

		/// <summary>Höchstens so viele Nachrichten verteilt eine Lesung; der Rest wartet auf die nächste Runde.</summary>
		private const int MaxJeLesen=256;

		private readonly IDBusStrom _strom;
		private readonly DBusAnmeldung _anmeldung;
		private readonly System.Action<int> _schliesseDeskriptor;

		/// <summary>
		/// Der Eingangspuffer; er wächst bis <see cref="MaxEmpfang"/>, der Ausgang bis <see cref="MaxAusgang"/>.
		/// </summary>
		private byte[] _eingang=new byte[4096];
		private int _gefuellt=0;
		private byte[] _aus=System.Array.Empty<byte>();
		private int _ausLaenge=0;

		private readonly System.Collections.Generic.Dictionary<uint,System.Action<DBusNachricht>>_offen=new System.Collections.Generic.Dictionary<uint,System.Action<DBusNachricht>>();
		private readonly DBusSchreiber _kopf=new DBusSchreiber();
		private readonly DBusSchreiber _fehlerRumpf=new DBusSchreiber();
		private uint _nummer=0;
		private bool _ausstehend=false;

		/// <summary>
		/// Deskriptoren, die eine Nachricht mitbringt, bis die Nachricht verschickt ist; die Bytes zählen am Strom.
		/// </summary>
		private readonly System.Collections.Generic.Queue<(long Abstand,int[]Fd)>_anhaenge=new System.Collections.Generic.Queue<(long Abstand,int[]Fd)>();
		private long _gesendet=0;

		public DBusVerbindung(IDBusStrom strom,uint benutzer,System.Action<int>schliesseDeskriptor=null)
		{
			_strom=strom;
			_anmeldung=new DBusAnmeldung(strom.KannDeskriptoren);
			_schliesseDeskriptor=schliesseDeskriptor ?? delegate(int fd){ if(System.OperatingSystem.IsLinux())Libc.Close(fd); };
			SendeRoh(DBusAnmeldung.Beginn(benutzer));
		}

		public void SchliesseDeskriptor(int fd)
		{
			_schliesseDeskriptor(fd);
		}

		/// <summary>Ob die Strecke Deskriptoren mitnimmt.</summary>
		public bool Deskriptoren=>_anmeldung.Deskriptoren&&!Geschlossen;

		/// <summary>Der vergebene Name, sobald der Bus ihn nennt.</summary>
		public string Name{get;private set;}

		public bool Geschlossen{get;private set;}

		internal int Offen=>_offen.Count;

		public event System.Action<DBusNachricht> Aufruf;
		public event System.Action<DBusNachricht> Signal;
		public event System.Action Bereit;
		public event System.Action Zugemacht;

		public int Fd=>Geschlossen?-1:_strom.Fd;

		/// <summary>Verschickt einen Aufruf und merkt sich die Nummer für die Antwort.</summary>
		public uint Rufe(string ziel,string pfad,string schnittstelle,string methode,string signatur,
			DBusSchreiber? rumpf=null,System.Action<DBusNachricht>? antwort=null,
			System.ReadOnlySpan<int>deskriptoren=default)
		{
			// Descriptors handed in are owned here from now on; every path that sends nothing must
			// close them, or they leak.
			if(Geschlossen||((deskriptoren.Length>0)&&(!Deskriptoren)))
			{
				foreach(int fd in deskriptoren)_schliesseDeskriptor(fd);
				return 0;
			}
			// Calls without a reply handler take no table slot, so the limit of 1024 applies only
			// to calls that wait for a reply.
			if(antwort!=null&&_offen.Count>=MaxOffen)
			{
				foreach(int fd in deskriptoren)_schliesseDeskriptor(fd);
				Anwendung.MeldeAusnahme(new System.InvalidOperationException(
					"Mehr als "+MaxOffen+" offene Aufrufe am Bus."));
				return 0;
			}
			DBusNachricht n=new DBusNachricht{
				Art=DBusArt.Methode,
				Ziel=ziel,Pfad=pfad,Schnittstelle=schnittstelle,Methode=methode,
				Signatur=signatur,
				Flags=(byte)(antwort==null?1:0)
			};
			if(deskriptoren.Length>0)
			{
				n.Deskriptoren=(uint)deskriptoren.Length;
				// The offset is the stream position where this message's first byte will go: bytes
				// already sent plus bytes still waiting in the output buffer. SendeStueck attaches
				// the descriptors exactly there.
				_anhaenge.Enqueue((_gesendet+_ausLaenge,deskriptoren.ToArray()));
			}
			uint nr=Sende(n,rumpf);
			// The handler is registered only after sending, and only if the connection is still
			// open, because Sende can close it and Schliesse clears the table.
			if(antwort!=null&&nr!=0&&(!Geschlossen))_offen[nr]=antwort;
			return nr;
		}

		public void Antworte(DBusNachricht aufruf,string signatur,DBusSchreiber? rumpf=null)
		{
			if((aufruf.Flags&1)!=0)return;
			Sende(new DBusNachricht{Art=DBusArt.Antwort,AntwortAuf=aufruf.Nummer,Ziel=aufruf.Absender,Signatur=signatur},rumpf);
		}

		public void Fehler(DBusNachricht aufruf,string name,string text)
		{
			if((aufruf.Flags&1)!=0)return;
			_fehlerRumpf.Leere();
			_fehlerRumpf.String(text);
			Sende(new DBusNachricht{Art=DBusArt.Fehler,AntwortAuf=aufruf.Nummer,Ziel=aufruf.Absender,Fehlername=name,Signatur="s"},_fehlerRumpf);
		}

		public void SendeSignal(string pfad,string schnittstelle,string name,string signatur="",DBusSchreiber? rumpf=null)
		{
			Sende(new DBusNachricht{Art=DBusArt.Signal,Pfad=pfad,Schnittstelle=schnittstelle,Methode=name,Signatur=signatur},rumpf);
		}

		private uint Sende(DBusNachricht n,DBusSchreiber rumpf)
		{
			if(Geschlossen)return 0;
			// Serial 0 is skipped, since 0 is also the return value for "not sent"; after
			// wrap-around 0xFFFFFFFF is followed by 1.
			n.Nummer=unchecked(++_nummer);if(_nummer==0)n.Nummer=unchecked(++_nummer);
			n.Schreibe(_kopf,rumpf!=null?rumpf.Daten:default(System.ReadOnlySpan<byte>));
			SendeRoh(_kopf.Daten);
			return n.Nummer;
		}

		/// <summary>
		/// Die Bytes gehen zum Bus; was der Strom nicht gleich nimmt, wartet im Ausgang bis zum Deckel.
		/// </summary>
		private void SendeRoh(System.ReadOnlySpan<byte>daten)
		{
			if(Geschlossen)return;
			try
			{
				// Im Puffer wartet nichts, das früher ginge: erst direkt senden, der Rest wird gepuffert.
				if(_ausLaenge==0)
				{
					while(daten.Length>0)
					{
						int nimmt=SendeStueck(daten);
						if(nimmt<0){Schliesse(new System.IO.IOException("Der Bus nimmt nichts mehr an."));return;}
						if(nimmt==0)break;
						daten=daten.Slice(nimmt);
					}
					if(daten.Length==0)return;
				}
				// Über dem Deckel wird die Verbindung geschlossen.
				if((long)_ausLaenge+daten.Length>MaxAusgang)
				{
					Schliesse(new System.InvalidOperationException("Mehr als "+MaxAusgang+" Bytes warten auf den Bus."));
					return;
				}
				if(_ausLaenge+daten.Length>_aus.Length)
					System.Array.Resize(ref _aus,System.Math.Max(4096,System.Math.Min(MaxAusgang,System.Math.Max(_aus.Length*2,_ausLaenge+daten.Length))));
				daten.CopyTo(_aus.AsSpan(_ausLaenge));_ausLaenge+=daten.Length;
			}
			catch (System.Exception e) when (e is System.Net.Sockets.SocketException||e is System.IO.IOException||e is System.ObjectDisposedException)
			{
				Schliesse(e);
			}
		}

		/// <summary>Hängen an den nächsten Bytes Deskriptoren, gehen sie mit; sonst endet das Stück vor dem nächsten Anhang.</summary>
		private int SendeStueck(System.ReadOnlySpan<byte>daten)
		{
			if(_anhaenge.TryPeek(out var haengt))
			{
				// The chunk is cut to end just before the next attachment that does not lie on the
				// next byte, so its bytes and descriptors start a later send. For example, with 100
				// sent, an attachment at 160 and 200 bytes given, 60 bytes go now.
				foreach(var spaeter in _anhaenge)
					if(spaeter.Abstand>_gesendet){if(spaeter.Abstand<_gesendet+daten.Length)daten=daten.Slice(0,(int)(spaeter.Abstand-_gesendet));break;}
				// The attachment lies on the next byte, so the descriptors go with this chunk.
				// After a successful send they are closed here, because the receiver then holds
				// its own copies.
				if(haengt.Abstand==_gesendet)
				{
					int z=_strom.SendeMitDeskriptoren(daten,haengt.Fd);
					if(z>0)
					{
						_anhaenge.Dequeue();
						foreach(int fd in haengt.Fd)_schliesseDeskriptor(fd);
						_gesendet+=z;
					}
					return z;
				}
			}
			int n=_strom.Sende(daten);
			if(n>0)_gesendet+=n;
			return n;
		}

		private void Leere()
		{
			if(Geschlossen||_ausLaenge==0)return;
			try
			{
				int gesendet=0;
				while(gesendet<_ausLaenge)
				{
					int nimmt=SendeStueck(_aus.AsSpan(gesendet,_ausLaenge-gesendet));
					if(nimmt<0){Schliesse(new System.IO.IOException("Der Bus nimmt nichts mehr an."));return;}
					if(nimmt==0)break;
					gesendet+=nimmt;
				}
				// The unsent remainder moves to the front, so the buffer always starts with the
				// oldest byte.
				if(gesendet>0){System.Array.Copy(_aus,gesendet,_aus,0,_ausLaenge-gesendet);_ausLaenge-=gesendet;}
			}
			catch (System.Exception e) when (e is System.Net.Sockets.SocketException||e is System.IO.IOException||e is System.ObjectDisposedException)
			{
				Schliesse(e);
			}
		}

		int ISchleifenQuelle.Vorbereiten(long jetzt)
		{
			Leere();
			if(Geschlossen)return -1;
			// A zero wait makes the loop call Bereit again at once, so the messages left over from
			// the last read are handled.
			if(_ausstehend)return 0; // Nachrichten warten schon, nicht auf neue Post warten
			// While output is waiting, the loop wakes every 10 units of time to keep draining it.
			if(_ausLaenge>0)return 10;
			return -1;
		}

		void ISchleifenQuelle.Bereit(bool lesbar,long jetzt)
		{
			Leere();
			if(lesbar||_ausstehend)Lies();
		}

		public void Lies()
		{
			if(Geschlossen)return;
			try
			{
				// Höchstens 64 Runden lesen; der Puffer wächst bis MaxEmpfang.
				for(int runde=0;runde<64;runde++)
				{
					// A full buffer doubles until MaxEmpfang. A buffer that is still full there
					// cannot hold the message, so the connection closes instead of waiting
					// forever.
					if(_gefuellt==_eingang.Length)
					{
						if(_eingang.Length>=MaxEmpfang)throw new DBusFormatException("Empfangspuffer voll.");
						System.Array.Resize(ref _eingang,System.Math.Min(MaxEmpfang,_eingang.Length*2));
					}
					int nimmt=_strom.Empfange(_eingang.AsSpan(_gefuellt));
					if(nimmt<0){Schliesse(null);return;} // der Bus hat zugemacht
					if(nimmt==0)break;
					_gefuellt+=nimmt;
				}
				Verarbeite();
			}
			catch (DBusFormatException e)
			{
				Schliesse(e);
			}
			catch (System.Exception e) when (e is System.Net.Sockets.SocketException||e is System.IO.IOException||e is System.ObjectDisposedException)
			{
				Schliesse(e);
			}
		}

		private void Verarbeite()
		{
			// Authentication consumes its lines first. Messages are parsed only once it is done,
			// and the Hello call starts right after it finishes.
			_ausstehend=false;
			int pos=0;
			// Die Anmeldung läuft über die Bytes, bevor irgendein Aufruf angenommen wird.
			while(!_anmeldung.Fertig&&pos<_gefuellt&&(!Geschlossen))
			{
				byte[]antwort=_anmeldung.Nimm(_eingang.AsSpan(pos,_gefuellt-pos),out int vorn);
				pos+=vorn;
				if(antwort!=null){SendeRoh(antwort);if(_anmeldung.Fertig)
					Rufe("org.freedesktop.DBus","/org/freedesktop/DBus","org.freedesktop.DBus","Hello","",null,HelloAntwort);}
				if(vorn==0)break;
			}
			int n=0;
			while((n<MaxJeLesen)&&_anmeldung.Fertig&&(!Geschlossen)
				&&DBusNachricht.VersucheLesen(_eingang,pos,_gefuellt-pos,MaxEmpfang,out var nachricht,out int belegt))
			{
				pos+=belegt;n++;
				Verteile(nachricht);
			}
			if(Geschlossen)return;
			// When the 256 limit cuts reading short with bytes left, the next round continues
			// without waiting for new data.
			_ausstehend=(n==MaxJeLesen)&&pos<_gefuellt;
			// Consumed bytes are shifted out, and a partial message stays at the front of the
			// buffer.
			if(pos>0){System.Array.Copy(_eingang,pos,_eingang,0,_gefuellt-pos);_gefuellt-=pos;}
		}

		private void HelloAntwort(DBusNachricht h)
		{
			if(h.Art!=DBusArt.Antwort)
			{
				Schliesse(new System.InvalidOperationException("Der Bus lehnt Hello ab: "+(h.Fehlername??"unbekannter Fehler")));
				return;
			}
			try{DBusLeser l=h.Leser();Name=l.String();}
			catch(DBusFormatException e){Schliesse(e);return;}
			Bereit?.Invoke();
		}

		private void Verteile(DBusNachricht n)
		{
			try
			{
				switch(n.Art)
				{
				case DBusArt.Antwort:
				case DBusArt.Fehler:
				{
					System.Action<DBusNachricht> ziel;
					// Each reply is delivered at most once; replies with unknown or already
					// answered serials are dropped.
					if(_offen.Remove(n.AntwortAuf,out ziel))ziel(n);
					break;
				}
				case DBusArt.Methode:
				{
					var aufrufer=Aufruf;
					if(aufrufer!=null)aufrufer(n);
					else Fehler(n,"org.freedesktop.DBus.Error.UnknownMethod","Kein Empfänger.");
					break;
				}
				case DBusArt.Signal:
					Signal?.Invoke(n);
					break;
				}
			}
			catch(DBusFormatException e)
			{
				// Ein ungültiger Aufruf bekommt einen Fehler zurück; andere ungültige Nachrichten werden verworfen.
				if(n.Art==DBusArt.Methode)Fehler(n,"org.freedesktop.DBus.Error.InvalidArgs",e.Message);
			}
			catch(System.Exception e)when(Anwendung.MeldeAusnahme(e))
			{
				if(n.Art==DBusArt.Methode)Fehler(n,"org.freedesktop.DBus.Error.Failed",e.Message);
			}
		}

		private void Schliesse(System.Exception grund)
		{
			// Closing runs only once, so later failures during cleanup cannot report twice or
			// raise Zugemacht again.
			if(Geschlossen)return;
			Geschlossen=true;
			// Pending reply handlers are dropped without being called.
			_offen.Clear();
			// Was noch wartet, verfällt; die Deskriptoren werden geschlossen.
			_ausLaenge=0;
			while(_anhaenge.TryDequeue(out var rest))foreach(int fd in rest.Fd)_schliesseDeskriptor(fd);
			_ausstehend=false;
			// Errors from disposing are swallowed so that reporting and Zugemacht still run.
			try{_strom.Dispose();}catch(System.Exception){}
			if(grund!=null)Anwendung.MeldeAusnahme(new System.InvalidOperationException(
				"Die Verbindung zum Bus wurde geschlossen: "+grund.Message,grund));
			try{Zugemacht?.Invoke();}catch(System.Exception e)when(Anwendung.MeldeAusnahme(e)){}
		}

		public void Dispose()
		{
			Schliesse(null);
		}
	}
}
