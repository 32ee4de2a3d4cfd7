using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	/// <summary>A SQL Server stand-in (stubs/SqlSerwer) with the ZaldaRex schema, for the tests that read and write SQL.</summary>
	public class SqlSerwer : IDisposable
	{
		private readonly Process oProc;
		public readonly string cConnect;

		public SqlSerwer(string cSchemat)
		{
			int nPort = Pomoc.Port();
			oProc = Pomoc.Start("stubs/SqlSerwer", "SqlSerwer.exe", nPort.ToString(), Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", cSchemat)));
			cConnect = "Server=127.0.0.1," + nPort + ";Database=Gartevik;User Id=sa;Password=test;Pooling=false";
			for (int i = 0; i < 50; i++)
				try
				{
					using (SqlConnection oCon = new SqlConnection(cConnect)) oCon.Open();
					return;
				}
				catch (SqlException) { Thread.Sleep(200); }
		}

		public object Wartosc(string cSql)
		{
			using (SqlConnection oCon = new SqlConnection(cConnect))
			using (SqlCommand oCmd = new SqlCommand(cSql, oCon))
			{
				oCon.Open();
				return oCmd.ExecuteScalar();
			}
		}

		public void Dispose()
		{
			oProc.Kill();
			oProc.Dispose();
		}
	}

	public class SqlSerwerTests : IClassFixture<SqlSerwerTests.Baza>
	{
		public class Baza : SqlSerwer { public Baza() : base("002_ZaldaRex/src/Schemat.sql") { } }

		private readonly SqlSerwer oSql;

		public SqlSerwerTests(Baza oBaza) { oSql = oBaza; }

		[Fact]
		public void PoleceniaPrzezSqlClient()
		{
			using (SqlConnection oCon = new SqlConnection(oSql.cConnect))
			{
				oCon.Open();
				new SqlCommand("INSERT INTO eVat (Id, DokPdf, PdfId) VALUES ('7', 0, 0)", oCon).ExecuteNonQuery();
				SqlCommand oIns = new SqlCommand("INSERT INTO eVatFile(Id,Lp,Typ,FileName,pData,FileBody) VALUES (@id,@lp,'Pit',@file,@data,@body)", oCon);
				oIns.Parameters.AddWithValue("@id", "7");
				oIns.Parameters.AddWithValue("@lp", 1);
				oIns.Parameters.AddWithValue("@file", "Zażółć.pdf");
				oIns.Parameters.AddWithValue("@data", new DateTime(2026, 12, 1, 10, 30, 0));
				oIns.Parameters.Add("@body", System.Data.SqlDbType.VarBinary).Value = new byte[] { 0, 1, 255 };
				Assert.Equal(1, oIns.ExecuteNonQuery());
				SqlCommand oUpd = new SqlCommand("UPDATE eVat SET DokPdf=1, PdfId=@lp WHERE Id=@id", oCon);
				oUpd.Parameters.AddWithValue("@lp", 1);
				oUpd.Parameters.AddWithValue("@id", "7");
				Assert.Equal(1, oUpd.ExecuteNonQuery());
				using (SqlDataReader oDr = new SqlCommand("SELECT TOP 1 f.FileName, f.pData, f.FileBody, v.PdfId FROM eVatFile f (NOLOCK) JOIN eVat v ON v.Id=f.Id", oCon).ExecuteReader())
				{
					Assert.True(oDr.Read());
					Assert.Equal("Zażółć.pdf", oDr.GetString(0));
					Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), oDr.GetDateTime(1));
					Assert.Equal(new byte[] { 0, 1, 255 }, (byte[])oDr[2]);
					Assert.Equal(1, oDr.GetInt32(3));
				}
				Assert.Equal(2, oSql.Wartosc("SELECT MAX(Lp)+1 FROM eVatFile WHERE Id='7'"));
				Assert.IsType<DateTime>(oSql.Wartosc("SELECT GETDATE()"));
				SqlException oBlad = Assert.Throws<SqlException>(() => new SqlCommand("SELECT * FROM BrakTabeli", oCon).ExecuteReader());
				Assert.Contains("BrakTabeli", oBlad.Message);
			}
		}
	}
}
