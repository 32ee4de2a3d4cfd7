// Stand-in for SQL Server: "mono SqlSerwer.exe PORT schema.sql [base.db]" listens on 127.0.0.1:PORT and
// speaks the part of TDS 7.4 that SqlClient uses (pre-login without encryption, login, SQL batch, RPC
// sp_executesql with typed parameters, result sets, row counts, errors). Each statement runs on SQLite
// (Mono.Data.Sqlite) after a few T-SQL rewrites (GETDATE(), (NOLOCK), (MAX), TOP n, INFORMATION_SCHEMA.TABLES).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlSerwer
{
	static class Program
	{
		static SqliteConnection oBaza;
		static readonly object oLock = new object();
		static readonly byte[] aCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		static void Main(string[] args)
		{
			oBaza = new SqliteConnection("Data Source=" + (args.Length > 2 ? args[2] : ":memory:"));
			oBaza.Open();
			if (args.Length > 1)
				foreach (string cPolecenie in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$|;\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					if (cPolecenie.Trim() != "")
						using (SqliteCommand oCmd = new SqliteCommand(Przepisz(cPolecenie), oBaza))
							oCmd.ExecuteNonQuery();
			TcpListener oSerwer = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			oSerwer.Start();
			Console.WriteLine("SqlSerwer: 127.0.0.1," + args[0]);
			while (true)
			{
				TcpClient oKlient = oSerwer.AcceptTcpClient();
				new Thread(() => Obsluz(oKlient)) { IsBackground = true }.Start();
			}
		}

		/// <summary>The T-SQL the programs send, as SQLite takes it.</summary>
		public static string Przepisz(string cSql)
		{
			cSql = Regex.Replace(cSql, @"\bGETDATE\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
			cSql = Regex.Replace(cSql, @"\(\s*(NOLOCK|MAX)\s*\)", "", RegexOptions.IgnoreCase);
			cSql = Regex.Replace(cSql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type='table')", RegexOptions.IgnoreCase);
			// Only a TOP at the very start of the statement becomes LIMIT. A TOP after DISTINCT or
			// inside a subquery reaches SQLite unchanged, whereas SQL Server accepts both.
			Match m = Regex.Match(cSql, @"^\s*SELECT\s+TOP\s+\(?(\d+)\)?\s+", RegexOptions.IgnoreCase);
			if (m.Success)
				cSql = "SELECT " + cSql.Substring(m.Length) + " LIMIT " + m.Groups[1].Value;
			return cSql;
		}

		static void Obsluz(TcpClient oKlient)
		{
			using (oKlient)
			using (NetworkStream s = oKlient.GetStream())
			{
				try
				{
					while (true)
					{
						int nTyp;
						byte[] aDane = Czytaj(s, out nTyp);
						if (aDane == null) return;
						MemoryStream oOdp = new MemoryStream();
						if (nTyp == 0x12)
							Wyslij(s, 0x04, Prelogin());
						else if (nTyp == 0x10)
							Wyslij(s, 0x04, Login());
						else if (nTyp == 0x01)
							Wyslij(s, 0x04, Wykonaj(Encoding.Unicode.GetString(aDane, Naglowki(aDane), aDane.Length - Naglowki(aDane)), new List<SqliteParameter>(), false));
						else if (nTyp == 0x03)
							Wyslij(s, 0x04, Rpc(aDane));
						else if (nTyp == 0x06)
							Wyslij(s, 0x04, Done(0xFD, 0x20, 0));
					}
				}
				catch (IOException)
				{
				}
			}
		}

		static byte[] Czytaj(Stream s, out int nTyp)
		{
			MemoryStream oWynik = new MemoryStream();
			nTyp = 0;
			while (true)
			{
				byte[] aNagl = new byte[8];
				if (!Pelne(s, aNagl)) return null;
				nTyp = aNagl[0];
				byte[] aTresc = new byte[(aNagl[2] << 8 | aNagl[3]) - 8];
				if (!Pelne(s, aTresc)) return null;
				oWynik.Write(aTresc, 0, aTresc.Length);
				if ((aNagl[1] & 0x01) != 0) return oWynik.ToArray();
			}
		}

		static bool Pelne(Stream s, byte[] a)
		{
			for (int n = 0; n < a.Length; )
			{
				int k = s.Read(a, n, a.Length - n);
				if (k <= 0) return false;
				n += k;
			}
			return true;
		}

		static void Wyslij(Stream s, int nTyp, byte[] aDane)
		{
			int nPoz = 0;
			byte nNr = 1;
			do
			{
				int n = Math.Min(4088, aDane.Length - nPoz);
				byte[] aPakiet = new byte[n + 8];
				aPakiet[0] = (byte)nTyp;
				aPakiet[1] = (byte)(nPoz + n >= aDane.Length ? 1 : 0);
				aPakiet[2] = (byte)((n + 8) >> 8);
				aPakiet[3] = (byte)(n + 8);
				aPakiet[6] = nNr++;
				Array.Copy(aDane, nPoz, aPakiet, 8, n);
				s.Write(aPakiet, 0, aPakiet.Length);
				nPoz += n;
			} while (nPoz < aDane.Length);
		}

		static int Naglowki(byte[] a)
		{
			return BitConverter.ToInt32(a, 0);
		}

		static byte[] Prelogin()
		{
			// VERSION, ENCRYPTION = not supported, MARS off
			byte[] aOpcje = { 0x00, 0x00, 0x10, 0x00, 0x06, 0x01, 0x00, 0x16, 0x00, 0x01, 0x04, 0x00, 0x17, 0x00, 0x01, 0xFF,
				0x0F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00 };
			return aOpcje;
		}

		static void BVarchar(BinaryWriter w, string c)
		{
			w.Write((byte)c.Length);
			w.Write(Encoding.Unicode.GetBytes(c));
		}

		static byte[] Token(byte nToken, Action<BinaryWriter> fTresc)
		{
			MemoryStream m = new MemoryStream();
			fTresc(new BinaryWriter(m));
			byte[] a = m.ToArray();
			MemoryStream o = new MemoryStream();
			BinaryWriter w = new BinaryWriter(o);
			w.Write(nToken);
			w.Write((ushort)a.Length);
			w.Write(a);
			return o.ToArray();
		}

		static byte[] Done(byte nToken, ushort nStatus, long nIle, ushort nPolecenie = 0xC1)
		{
			MemoryStream o = new MemoryStream();
			BinaryWriter w = new BinaryWriter(o);
			w.Write(nToken);
			w.Write(nStatus);
			w.Write(nPolecenie);
			w.Write(nIle);
			return o.ToArray();
		}

		static byte[] Login()
		{
			MemoryStream o = new MemoryStream();
			BinaryWriter w = new BinaryWriter(o);
			w.Write(Token(0xE3, t => { t.Write((byte)1); BVarchar(t, "master"); BVarchar(t, "master"); }));
			w.Write(Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(aCollation); t.Write((byte)0); }));
			w.Write(Token(0xE3, t => { t.Write((byte)4); BVarchar(t, "4096"); BVarchar(t, "4096"); }));
			w.Write(Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarchar(t, "SqlSerwer"); t.Write(new byte[] { 16, 0, 0, 0 }); }));
			w.Write(Done(0xFD, 0, 0));
			return o.ToArray();
		}

		static byte[] Blad(string cTekst)
		{
			MemoryStream o = new MemoryStream();
			BinaryWriter w = new BinaryWriter(o);
			w.Write(Token(0xAA, t =>
			{
				// Every failure goes out as error number 50000, state 1, severity 16, carrying the
				// SQLite message. SQL Server sends the error's own number, state and text.
				t.Write(50000); t.Write((byte)1); t.Write((byte)16);
				t.Write((ushort)cTekst.Length); t.Write(Encoding.Unicode.GetBytes(cTekst));
				BVarchar(t, "SqlSerwer"); BVarchar(t, ""); t.Write(1);
			}));
			return o.ToArray();
		}

		/// <summary>RPC: sp_executesql (statement, declarations, parameters) or a plain statement.</summary>
		static byte[] Rpc(byte[] a)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(a, Naglowki(a), a.Length - Naglowki(a)));
			// The procedure name or id is skipped, so every RPC is treated as sp_executesql. The
			// first parameter is run as the statement, the second (the declarations) is dropped,
			// and the rest are bound by name. SQL Server instead calls the named procedure with
			// its own parameters.
			ushort nNazwa = r.ReadUInt16();
			if (nNazwa == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(nNazwa * 2);
			r.ReadUInt16();
			List<SqliteParameter> aPar = new List<SqliteParameter>();
			string cSql = null;
			int nNr = 0;
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string cNazwa = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				r.ReadByte();
				object oWart = Wartosc(r);
				if (nNr == 0) cSql = (string)oWart;
				else if (nNr > 1) aPar.Add(new SqliteParameter(cNazwa, oWart ?? DBNull.Value));
				nNr++;
			}
			MemoryStream o = new MemoryStream();
			byte[] aWynik = Wykonaj(cSql, aPar, true);
			o.Write(aWynik, 0, aWynik.Length);
			return o.ToArray();
		}

		/// <summary>A parameter value by its TYPE_INFO.</summary>
		static object Wartosc(BinaryReader r)
		{
			byte nTyp = r.ReadByte();
			switch (nTyp)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
				{
					r.ReadByte();
					int n = r.ReadByte();
					if (n == 0) return null;
					byte[] b = r.ReadBytes(n);
					if (nTyp == 0x26) return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
					if (nTyp == 0x68) return b[0] != 0;
					if (nTyp == 0x6D) return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
					if (nTyp == 0x24) return new Guid(b).ToString();
					if (nTyp == 0x6E) return (n == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4))) / 10000m;
					return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToInt32(b, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss");
				}
				case 0x6A: case 0x6C:
				{
					r.ReadByte(); r.ReadByte(); byte nSkala = r.ReadByte();
					int n = r.ReadByte();
					if (n == 0) return null;
					bool lPlus = r.ReadByte() == 1;
					byte[] b = r.ReadBytes(n - 1);
					decimal d = 0;
					for (int i = b.Length - 1; i >= 0; i--) d = d * 256 + b[i];
					for (int i = 0; i < nSkala; i++) d /= 10;
					return lPlus ? d : -d;
				}
				case 0x2A: case 0x28: case 0x29: case 0x2B:
				{
					byte nSkala = nTyp == 0x28 ? (byte)0 : r.ReadByte();
					int n = r.ReadByte();
					if (n == 0) return null;
					byte[] b = r.ReadBytes(n);
					if (nTyp == 0x28) return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16).ToString("yyyy-MM-dd");
					long nCzas = 0;
					int nDlCzasu = nTyp == 0x2A ? n - 3 : nTyp == 0x2B ? n - 5 : n;
					for (int i = nDlCzasu - 1; i >= 0; i--) nCzas = nCzas * 256 + b[i];
					for (int i = nSkala; i < 7; i++) nCzas *= 10;
					DateTime dCzas = new DateTime(nCzas);
					if (nTyp == 0x29) return dCzas.ToString("HH:mm:ss");
					return new DateTime(1, 1, 1).AddDays(b[nDlCzasu] | b[nDlCzasu + 1] << 8 | b[nDlCzasu + 2] << 16).Add(dCzas.TimeOfDay).ToString("yyyy-MM-dd HH:mm:ss");
				}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
				{
					ushort nMax = r.ReadUInt16();
					if (nTyp != 0xA5 && nTyp != 0xAD) r.ReadBytes(5);
					byte[] b = nMax == 0xFFFF ? Plp(r) : Krotkie(r);
					if (b == null) return null;
					if (nTyp == 0xA5 || nTyp == 0xAD) return b;
					return nTyp == 0xE7 || nTyp == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
				}
				case 0x63: case 0x23: case 0x22:
				{
					r.ReadInt32();
					if (nTyp != 0x22) r.ReadBytes(5);
					int nTab = r.ReadByte();
					if (nTab == 0) return null;
					r.ReadBytes(nTab); r.ReadBytes(8);
					byte[] b = r.ReadBytes(r.ReadInt32());
					return nTyp == 0x22 ? (object)b : nTyp == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
				}
			}
			throw new NotSupportedException("Typ parametru TDS 0x" + nTyp.ToString("X2"));
		}

		static byte[] Krotkie(BinaryReader r)
		{
			ushort n = r.ReadUInt16();
			return n == 0xFFFF ? null : r.ReadBytes(n);
		}

		static byte[] Plp(BinaryReader r)
		{
			ulong nDl = r.ReadUInt64();
			if (nDl == ulong.MaxValue) return null;
			MemoryStream m = new MemoryStream();
			for (int n = r.ReadInt32(); n > 0; n = r.ReadInt32())
				m.Write(r.ReadBytes(n), 0, n);
			return m.ToArray();
		}

		/// <summary>Runs the statement on SQLite; a result set as COLMETADATA and ROWs, then DONE with the count.</summary>
		static byte[] Wykonaj(string cSql, List<SqliteParameter> aPar, bool lRpc)
		{
			MemoryStream o = new MemoryStream();
			BinaryWriter w = new BinaryWriter(o);
			long nWynik = 0;
			lock (oLock)
			{
				try
				{
					using (SqliteCommand oCmd = new SqliteCommand(Przepisz(cSql), oBaza))
					{
						oCmd.Parameters.AddRange(aPar.ToArray());
						using (SqliteDataReader oDr = oCmd.ExecuteReader())
						{
							long nIle = 0;
							int nKolumn = oDr.FieldCount;
							if (nKolumn > 0)
							{
								List<object[]> aWiersze = new List<object[]>();
								while (oDr.Read())
								{
									object[] aW = new object[oDr.FieldCount];
									oDr.GetValues(aW);
									aWiersze.Add(aW);
								}
								// Only the first result set of the reader is sent, because
								// NextResult is never called. SQL Server returns each result set
								// that a batch produces.
								Kolumny(w, oDr, aWiersze);
								nIle = aWiersze.Count;
							}
							oDr.Close();
							if (nKolumn <= 0)
								nIle = Math.Max(0, oDr.RecordsAffected);
							w.Write(Done(lRpc ? (byte)0xFF : (byte)0xFD, 0x10, nIle, nKolumn > 0 ? (ushort)0xC1 : (ushort)0xC3));
							nWynik = nIle;
						}
					}
				}
				catch (Exception e)
				{
					w.Write(Blad(e.Message));
					w.Write(Done(lRpc ? (byte)0xFF : (byte)0xFD, 0x02, 0));
				}
			}
			if (lRpc)
			{
				w.Write((byte)0x79);
				w.Write(0);
				w.Write(Done(0xFE, 0x10, nWynik));
			}
			return o.ToArray();
		}

		static char Rodzaj(SqliteDataReader oDr, int i, List<object[]> aWiersze)
		{
			string cTyp = (oDr.GetDataTypeName(i) ?? "").ToUpperInvariant();
			if (cTyp.Contains("DATE") || cTyp.Contains("TIME")) return 'D';
			if (cTyp.Contains("BIN") || cTyp.Contains("BLOB") || cTyp.Contains("IMAGE")) return 'B';
			if (cTyp.Contains("BIGINT")) return 'L';
			if (cTyp.Contains("INT") || cTyp == "BIT") return aWiersze.TrueForAll(aW => !(aW[i] is long) || (long)aW[i] == (int)(long)aW[i]) ? 'I' : 'L';
			if (cTyp.Contains("REAL") || cTyp.Contains("FLOA") || cTyp.Contains("DOUB") || cTyp.Contains("DEC") || cTyp.Contains("NUM") || cTyp.Contains("MONEY")) return 'F';
			if (cTyp != "") return 'T';
			foreach (object[] aW in aWiersze)
			{
				if (aW[i] is long || aW[i] is int) return aWiersze.TrueForAll(a => !(a[i] is long) || (long)a[i] == (int)(long)a[i]) ? 'I' : 'L';
				if (aW[i] is double || aW[i] is decimal) return 'F';
				if (aW[i] is byte[]) return 'B';
				if (aW[i] is string) return Regex.IsMatch((string)aW[i], @"^\d{4}-\d\d-\d\d( \d\d:\d\d(:\d\d)?)?$") ? 'D' : 'T';
			}
			return 'T';
		}

		static void Kolumny(BinaryWriter w, SqliteDataReader oDr, List<object[]> aWiersze)
		{
			char[] aRodzaj = new char[oDr.FieldCount];
			w.Write((byte)0x81);
			w.Write((ushort)oDr.FieldCount);
			for (int i = 0; i < oDr.FieldCount; i++)
			{
				aRodzaj[i] = Rodzaj(oDr, i, aWiersze);
				w.Write(0);
				w.Write((ushort)0x01);
				// Columns are announced with only six wire types: 4- or 8-byte int, float,
				// datetime, varbinary(max) and nvarchar(max). The type is chosen from SQLite's
				// declared type or from the values themselves. So a decimal, bit, date or
				// datetime2 column reaches the client as float, int or datetime, not with the type
				// SQL Server would report.
				switch (aRodzaj[i])
				{
					case 'I': w.Write((byte)0x26); w.Write((byte)4); break;
					case 'L': w.Write((byte)0x26); w.Write((byte)8); break;
					case 'F': w.Write((byte)0x6D); w.Write((byte)8); break;
					case 'D': w.Write((byte)0x6F); w.Write((byte)8); break;
					case 'B': w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
					default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(aCollation); break;
				}
				BVarchar(w, oDr.GetName(i));
			}
			foreach (object[] aW in aWiersze)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < aW.Length; i++)
				{
					object v = aW[i];
					bool lNull = v == null || v is DBNull;
					switch (aRodzaj[i])
					{
						case 'I':
							if (lNull) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
							break;
						case 'L':
							if (lNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
							break;
						case 'F':
							if (lNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
							break;
						case 'D':
							if (lNull) w.Write((byte)0);
							else
							{
								DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v), System.Globalization.CultureInfo.InvariantCulture);
								w.Write((byte)8);
								w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
								w.Write((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
							}
							break;
						default:
							if (lNull) { w.Write(ulong.MaxValue); break; }
							byte[] b = aRodzaj[i] == 'B' ? (v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v)))
								: Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
							w.Write((ulong)b.Length);
							if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
							w.Write(0);
							break;
					}
				}
			}
		}
	}
}
