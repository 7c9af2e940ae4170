using System;
using System.Net.Sockets;

namespace Wellavik.UI.Hosts.Linux.DBus
{
	/// <summary>
	/// Der Unix-Socket zum Bus. Der Strom ist nicht blockierend und läuft deswegen am Schleifenfaden mit.
	///
	/// Deskriptoren laufen mit der Nachricht, die sie mitbringt (SendMsg); per SCM_RIGHTS gehen bis 253 Stück.
	/// </summary>
	internal sealed class DBusSocket:IDBusStrom,IDisposable
	{
		private readonly Socket _socket;

		/// <summary>
		/// 253 is the most descriptors sent here in one SCM_RIGHTS message; more is refused with
		/// -1.
		/// </summary>
		public const int MaxDeskriptoren=253;

		private DBusSocket(Socket socket){_socket=socket;}

		public static DBusSocket Verbinde(string adressen)
		{
			string pfad=DBusAdresse.UnixPfad(adressen);
			if(pfad==null)return null;
			Socket socket=null;
			try
			{
				var ziel=new UnixDomainSocketEndPoint(pfad);
				socket=new Socket(AddressFamily.Unix,SocketType.Stream,ProtocolType.IP);
				socket.Connect(ziel);
				// The socket is switched to non-blocking only after connecting, so Connect itself
				// still blocks.
				socket.Blocking=false;
				return new DBusSocket(socket);
			}
			catch (Exception e) when (e is SocketException or ArgumentException or System.IO.IOException
				or ObjectDisposedException or PlatformNotSupportedException or NotSupportedException)
			{
				socket?.Dispose();
				return null;
			}
		}

		/// <summary>
		/// Descriptor passing is offered only on 64-bit Linux, because the control header layout
		/// below assumes an 8-byte length field.
		/// </summary>
		public bool KannDeskriptoren=>System.OperatingSystem.IsLinux()&&(System.IntPtr.Size==8);

		public int Fd=>(int)_socket.Handle;

		/// <summary>
		/// Die Bytes gehen mit den Deskriptoren als SCM_RIGHTS; 0 heißt später nochmal, -1 ein Fehler.
		/// </summary>
		public unsafe int SendeMitDeskriptoren(ReadOnlySpan<byte>daten,ReadOnlySpan<int>deskriptoren)
		{
			if((!System.OperatingSystem.IsLinux())||(System.IntPtr.Size!=8)
				||(deskriptoren.Length>MaxDeskriptoren)||(deskriptoren.Length==0)
				||daten.IsEmpty)return -1;
			// Das Kontrollstück: 16 Bytes Kopf, dann die Deskriptoren, auf 8 Bytes aufgerundet.
			int deklariert=16+4*deskriptoren.Length;
			// The space is padded to a multiple of 8 while the header length keeps the unpadded
			// size. For example, 3 descriptors give 28 declared and 32 reserved bytes.
			int stueckLaenge=(deklariert+7)&~7;
			byte*p=stackalloc byte[stueckLaenge];
			Span<byte>kontrolle=new Span<byte>(p,stueckLaenge);kontrolle.Clear();
			*(nint*)p=deklariert;
			*(int*)(p+8)=1; // SOL_SOCKET
			*(int*)(p+12)=1; // SCM_RIGHTS
			deskriptoren.CopyTo(new Span<int>(p+16,deskriptoren.Length));
			fixed(byte*d=daten)
			{
				var iov=new Iovec{Basis=d,Laenge=(nuint)daten.Length};
				var hdr=new Msghdr{
					Iov=&iov,IovLaenge=(nuint)1,Kontrolle=p,KontrolleLaenge=(nuint)stueckLaenge};
				// MSG_NOSIGNAL keeps a closed peer from raising SIGPIPE, and MSG_DONTWAIT keeps
				// the call non-blocking.
				nint n=Libc.SendMsg(Fd,&hdr,0x4000|0x40); // MSG_NOSIGNAL|MSG_DONTWAIT
				if(n>=0)return (int)n;
				int fehler=System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
				return ((fehler==4)||(fehler==11))?0:-1; // EINTR, EAGAIN
			}
		}

		public int Sende(ReadOnlySpan<byte> daten)
		{
			if(daten.Length==0) return 0;
			int n=_socket.Send(daten,SocketFlags.None,out SocketError fehler);
			return fehler switch{
				SocketError.Success=>n,
				SocketError.Interrupted or SocketError.WouldBlock=>0,
				_=>-1
			};
		}

		public int Empfange(Span<byte> ziel)
		{
			if(ziel.Length==0) return 0;
			int n=_socket.Receive(ziel,SocketFlags.None,out SocketError fehler);
			return fehler switch{
				SocketError.Success=>n==0?-1:n,
				SocketError.Interrupted or SocketError.WouldBlock=>0,
				_=>throw new SocketException((int)fehler)
			};
		}

		public void Dispose()
		{
			_socket.Dispose();
		}
	}
}
