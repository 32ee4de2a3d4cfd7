// Stand-in for Chilkat .NET: the members the programs call. Smart cards are read through a reader,
// a device that is not here: LoadFromSmartcard finds no card and says so in LastErrorText. The
// unlock is a licence check and always refuses.
using System;
using System.Collections.Generic;

namespace Chilkat
{
	public class Global
	{
		public int UnlockStatus { get; private set; }
		public string LastErrorText { get; private set; }

		public bool UnlockBundle(string unlockCode)
		{
			UnlockStatus = 0;
			LastErrorText = "Licencja Chilkat nie została potwierdzona.";
			return false;
		}
	}

	public class CkDateTime
	{
		private readonly DateTime dData;

		internal CkDateTime(DateTime d) { dData = d; }

		public DateTime GetAsDateTime(bool bLocal) { return bLocal ? dData.ToLocalTime() : dData; }
	}

	public class JsonObject
	{
		private readonly Dictionary<string, object> aWart = new Dictionary<string, object>();

		public bool UpdateInt(string jsonPath, int value) { aWart[jsonPath] = value; return true; }
		public bool UpdateBool(string jsonPath, bool value) { aWart[jsonPath] = value; return true; }
	}

	public class Cert : IDisposable
	{
		public string SmartCardPin { get; set; }
		public string LastErrorText { get; private set; }
		public string SerialNumber { get; private set; }
		public string SubjectDN { get; private set; }

		public bool LoadFromSmartcard(string cspNameAndOrCertId)
		{
			LastErrorText = "Nie znaleziono czytnika kart ani karty z certyfikatem.";
			return false;
		}

		public CkDateTime GetValidFromDt() { return new CkDateTime(DateTime.MinValue); }
		public CkDateTime GetValidToDt() { return new CkDateTime(DateTime.MinValue); }

		public void Dispose() { }
	}

	public class Pdf
	{
		private Cert oCert;
		private string cPlik;

		public string LastErrorText { get; private set; }

		public bool LoadFile(string filePath)
		{
			cPlik = filePath;
			LastErrorText = System.IO.File.Exists(filePath) ? "" : "Brak pliku: " + filePath;
			return LastErrorText == "";
		}

		public bool SetSigningCert(Cert cert)
		{
			oCert = cert;
			LastErrorText = cert.SerialNumber == null ? "Certyfikat nie został wczytany z karty." : "";
			return LastErrorText == "";
		}

		public bool SignPdf(JsonObject json, string outFilePath)
		{
			LastErrorText = "Brak klucza prywatnego na karcie.";
			return false;
		}
	}
}
