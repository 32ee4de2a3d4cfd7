// Stand-in for the RDP client's end of a virtual channel: "mono RdpKlient.exe [FTJPK1]" listens on the Unix socket
// $TMPDIR/rdp-<channel> that the wtsapi32 stand-in (stubs/Wtsapi32) connects to, and reads the channel's frames:
// type (a 2-byte char), 8-byte length, 4-byte name length, the name (UTF-8) and the body. Each file it receives is
// kept in its folder and sent back in the same framing, as a 'P' file under the same name.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Mono.Unix;

namespace RdpKlient
{
	static class Program
	{
		static void Main(string[] args)
		{
			string cGniazdo = Path.Combine(Path.GetTempPath(), "rdp-" + (args.Length > 0 ? args[0] : "FTJPK1"));
			File.Delete(cGniazdo);
			Socket oSerwer = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			oSerwer.Bind(new UnixEndPoint(cGniazdo));
			oSerwer.Listen(1);
			Console.WriteLine("Kanał RDP: " + cGniazdo);
			while (true)
				using (NetworkStream oKanal = new NetworkStream(oSerwer.Accept(), true))
					try
					{
						while (Odbierz(oKanal)) { }
					}
					catch (IOException e)
					{
						Console.WriteLine("Kanał zamknięty: " + e.Message);
					}
		}

		static byte[] Czytaj(Stream oKanal, long nIle)
		{
			byte[] aDane = new byte[nIle];
			for (int n = 0, k; n < nIle; n += k)
				if ((k = oKanal.Read(aDane, n, (int)nIle - n)) == 0)
					throw new IOException("koniec strumienia");
			return aDane;
		}

		/// <summary>One frame in, the same file back as type 'P'; false when the other end has closed.</summary>
		static bool Odbierz(Stream oKanal)
		{
			byte[] aTyp = new byte[2];
			if (oKanal.Read(aTyp, 0, 1) == 0)
				return false;
			aTyp[1] = Czytaj(oKanal, 1)[0];
			long nDlugosc = BitConverter.ToInt64(Czytaj(oKanal, 8), 0);
			byte[] aNazwa = Czytaj(oKanal, BitConverter.ToInt32(Czytaj(oKanal, 4), 0));
			byte[] aTresc = Czytaj(oKanal, nDlugosc);
			string cNazwa = Path.GetFileName(Encoding.UTF8.GetString(aNazwa));
			File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cNazwa), aTresc);
			Console.WriteLine("Odebrano " + BitConverter.ToChar(aTyp, 0) + " " + cNazwa + " (" + nDlugosc + " B)");
			oKanal.Write(BitConverter.GetBytes('P'), 0, 2);
			oKanal.Write(BitConverter.GetBytes(aTresc.LongLength), 0, 8);
			oKanal.Write(BitConverter.GetBytes(aNazwa.Length), 0, 4);
			oKanal.Write(aNazwa, 0, aNazwa.Length);
			oKanal.Write(aTresc, 0, aTresc.Length);
			oKanal.Flush();
			return true;
		}
	}
}
