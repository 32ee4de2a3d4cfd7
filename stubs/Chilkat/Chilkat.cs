// Stand-in for Chilkat .NET: the members the programs call. Smart cards are read through a reader,
// a device that is not here: LoadFromSmartcard finds no card and says so in LastErrorText. The
// unlock is a licence check and always refuses.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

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

	/// <summary>A certificate: from a card (none is here) or from the user's store (X509Store).</summary>
	public class Cert : IDisposable
	{
		private X509Certificate2 oX509;

		public Cert() { }

		internal Cert(X509Certificate2 cert)
		{
			oX509 = cert;
			SerialNumber = cert.SerialNumber;
			SubjectDN = cert.Subject;
			IssuerDN = cert.Issuer;
			SubjectCN = cert.GetNameInfo(X509NameType.SimpleName, false);
			IssuerCN = cert.GetNameInfo(X509NameType.SimpleName, true);
			SubjectE = cert.GetNameInfo(X509NameType.EmailName, false);
			ValidFrom = cert.NotBefore;
			ValidTo = cert.NotAfter;
			Sha1Thumbprint = cert.Thumbprint;
			CertVersion = cert.Version;
			Expired = cert.NotAfter < DateTime.Now;
			SelfSigned = cert.Subject == cert.Issuer;
		}

		public string SmartCardPin { get; set; }
		public string LastErrorText { get; private set; }
		public bool LastMethodSuccess { get; private set; }
		public string SerialNumber { get; private set; }
		public string SerialDecimal { get { return SerialNumber == null ? "" : System.Numerics.BigInteger.Parse("0" + SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString(); } }
		public string SubjectDN { get; private set; }
		public string IssuerDN { get; private set; }
		public string SubjectCN { get; private set; }
		public string IssuerCN { get; private set; }
		public string SubjectE { get; private set; }
		public string SubjectC { get; private set; }
		public string SubjectL { get; private set; }
		public string SubjectO { get; private set; }
		public string SubjectOU { get; private set; }
		public string SubjectS { get; private set; }
		public string SubjectKeyId { get; private set; }
		public string SubjectAlternativeName { get; private set; }
		public string AuthorityKeyId { get; private set; }
		public string Rfc822Name { get; private set; }
		public string ExtendedKeyUsage { get; private set; }
		public string OcspUrl { get; private set; }
		public string CspName { get; private set; }
		public string Sha1Thumbprint { get; private set; }
		public string UncommonOptions { get; set; }
		public DateTime ValidFrom { get; private set; }
		public DateTime ValidTo { get; private set; }
		public int CertVersion { get; private set; }
		public string Version { get { return "1"; } }
		public bool Expired { get; private set; }
		public bool SelfSigned { get; private set; }
		public bool HasKeyContainer { get { return false; } }
		public bool AvoidWindowsPkAccess { get; set; }
		public bool PrivateKeyExportable { get { return false; } }
		public bool Revoked { get { return false; } }
		public bool SignatureVerified { get { return oX509 != null; } }
		public bool Silent { get; set; }
		public bool SmartCardNoDialog { get; set; }
		public bool TrustedRoot { get { return false; } }

		public bool LoadFromSmartcard(string cspNameAndOrCertId)
		{
			LastErrorText = "Nie znaleziono czytnika kart ani karty z certyfikatem.";
			return LastMethodSuccess = false;
		}

		public bool HasPrivateKey() { return oX509 != null && oX509.HasPrivateKey; }
		public string X509PKIPathv1() { return oX509 == null ? "" : Convert.ToBase64String(oX509.RawData); }
		public CkDateTime GetValidFromDt() { return new CkDateTime(ValidFrom); }
		public CkDateTime GetValidToDt() { return new CkDateTime(ValidTo); }

		public CertChain GetCertChain()
		{
			LastMethodSuccess = oX509 != null;
			LastErrorText = LastMethodSuccess ? "" : "Certyfikat nie został wczytany.";
			if (!LastMethodSuccess) return null;
			X509Chain oChain = new X509Chain();
			oChain.Build(oX509);
			return new CertChain(oChain);
		}

		internal X509Certificate2 X509 { get { return oX509; } }

		public void Dispose() { }
	}

	public class CertChain
	{
		private readonly List<Cert> aCerty = new List<Cert>();

		internal CertChain(X509Chain chain)
		{
			foreach (X509ChainElement e in chain.ChainElements)
				aCerty.Add(new Cert(e.Certificate));
			ReachesRoot = aCerty.Count > 0 && aCerty[aCerty.Count - 1].SelfSigned;
		}

		public bool ReachesRoot { get; private set; }
		public int NumCerts { get { return aCerty.Count; } }
		public Cert GetCert(int index) { return aCerty[index]; }
	}

	/// <summary>A certificate store of the system (Mono's X509Store).</summary>
	public class CertStore
	{
		private X509Store oStore;

		public string LastErrorText { get; private set; }
		public bool LastMethodSuccess { get; private set; }

		public int NumCertificates { get { return oStore == null ? 0 : oStore.Certificates.Count; } }

		public bool OpenCurrentUserStore(bool readOnly)
		{
			return OpenWindowsStore("CurrentUser", "My", readOnly);
		}

		public bool OpenWindowsStore(string storeLocation, string storeName, bool readOnly)
		{
			try
			{
				oStore = new X509Store(storeName == "CertificationAuthority" ? "CA" : storeName,
					storeLocation == "LocalMachine" ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
				oStore.Open(readOnly ? OpenFlags.ReadOnly : OpenFlags.ReadWrite);
				LastErrorText = "";
				return LastMethodSuccess = true;
			}
			catch (Exception e)
			{
				LastErrorText = e.Message;
				return LastMethodSuccess = false;
			}
		}

		public Cert GetCertificate(int index) { return new Cert(oStore.Certificates[index]); }

		/// <summary>Key containers belong to smart cards here, and none is present.</summary>
		public Cert FindCertByKeyContainer(string keyContainerName)
		{
			LastErrorText = "Brak kontenera klucza " + keyContainerName + ".";
			LastMethodSuccess = false;
			return null;
		}

		public bool AddCertificate(Cert cert)
		{
			LastMethodSuccess = cert.X509 != null;
			if (LastMethodSuccess) oStore.Add(cert.X509);
			LastErrorText = LastMethodSuccess ? "" : "Brak certyfikatu.";
			return LastMethodSuccess;
		}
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

namespace Chilkat
{
	/// <summary>Dostawcy kryptograficzni (CSP) systemu: tu żadnego dostawcy kart.</summary>
	public class Csp
	{
		public string LastErrorText { get; private set; }
		public string ProviderName { get; set; }
		public int NumKeyContainers { get { return 0; } }

		public string NthKeyContainerName(int index) { return ""; }

		public bool GetProviders(StringTable names)
		{
			LastErrorText = "";
			return true;
		}
	}

	public class StringTable
	{
		private readonly List<string> aTeksty = new List<string>();

		public int Count { get { return aTeksty.Count; } }
		public string StringAt(int index) { return aTeksty[index]; }
	}

	public class StringBuilder
	{
		private readonly System.Text.StringBuilder oSb = new System.Text.StringBuilder();

		public bool Append(string value) { oSb.Append(value); return true; }
		public string GetAsString() { return oSb.ToString(); }
		public override string ToString() { return oSb.ToString(); }
		internal void Ustaw(string value) { oSb.Clear(); oSb.Append(value); }
	}
}

namespace Chilkat
{
	/// <summary>An XML element with Chilkat's path updates ("a|b|c", created when missing).</summary>
	public class Xml
	{
		private XmlDocument oDoc = new XmlDocument();

		public Xml() { oDoc.LoadXml("<root/>"); }

		public string Tag
		{
			get { return oDoc.DocumentElement.Name; }
			set
			{
				XmlElement oNowy = oDoc.CreateElement(value);
				while (oDoc.DocumentElement.HasChildNodes) oNowy.AppendChild(oDoc.DocumentElement.FirstChild);
				foreach (XmlAttribute a in oDoc.DocumentElement.Attributes) oNowy.SetAttribute(a.Name, a.Value);
				oDoc.ReplaceChild(oNowy, oDoc.DocumentElement);
			}
		}

		public bool LoadXml(string xmlData)
		{
			try { oDoc.LoadXml(xmlData); return true; }
			catch { return false; }
		}

		public bool LoadXmlFile(string path)
		{
			try { oDoc.Load(path); return true; }
			catch { return false; }
		}

		public bool AddAttribute(string name, string value) { oDoc.DocumentElement.SetAttribute(name, value); return true; }

		private XmlElement Sciezka(string path, bool autoCreate)
		{
			XmlElement oEl = oDoc.DocumentElement;
			foreach (string cCzesc in path.Split('|'))
			{
				int nNr = 0, nNaw = cCzesc.IndexOf('[');
				string cNazwa = nNaw < 0 ? cCzesc : cCzesc.Substring(0, nNaw);
				if (nNaw >= 0) nNr = int.Parse(cCzesc.Substring(nNaw + 1).TrimEnd(']'));
				List<XmlElement> aDzieci = new List<XmlElement>();
				foreach (XmlNode n in oEl.ChildNodes)
					if (n is XmlElement && n.Name == cNazwa) aDzieci.Add((XmlElement)n);
				while (autoCreate && aDzieci.Count <= nNr)
					aDzieci.Add((XmlElement)oEl.AppendChild(oDoc.CreateElement(cNazwa)));
				if (aDzieci.Count <= nNr) return null;
				oEl = aDzieci[nNr];
			}
			return oEl;
		}

		public bool UpdateAttrAt(string path, bool autoCreate, string attrName, string attrValue)
		{
			XmlElement oEl = Sciezka(path, autoCreate);
			if (oEl != null) oEl.SetAttribute(attrName, attrValue);
			return oEl != null;
		}

		public void UpdateChildContent(string path, string value)
		{
			XmlElement oEl = Sciezka(path, true);
			oEl.InnerText = value;
		}

		public string GetXml() { return oDoc.OuterXml; }

		public bool GetXmlSb(StringBuilder sb) { sb.Ustaw(oDoc.OuterXml); return true; }
	}

	/// <summary>XML signature generator: the signing key is on the card, which is not here.</summary>
	public class XmlDSigGen
	{
		private Cert oCert;

		public string SigLocation { get; set; }
		public string SigId { get; set; }
		public string SigNamespacePrefix { get; set; }
		public string SigNamespaceUri { get; set; }
		public string SignedInfoCanonAlg { get; set; }
		public string SignedInfoDigestMethod { get; set; }
		public string KeyInfoType { get; set; }
		public string X509Type { get; set; }
		public string Behaviors { get; set; }
		public string LastErrorText { get; private set; }

		public bool AddObject(string id, string content, string mimeType, string encoding) { return true; }
		public bool AddSameDocRef2(string id, string digestMethod, Xml canonMethod, string refType) { return true; }
		public bool AddObjectRef2(string id, string digestMethod, Xml canonMethod, string refType) { return true; }
		public bool SetRefIdAttr(string uri, string id) { return true; }
		public bool SetX509Cert(Cert cert, bool usePrivateKey) { oCert = cert; return cert != null; }

		public bool CreateXmlDSigSb(StringBuilder sbXml)
		{
			LastErrorText = "Brak klucza prywatnego: karta z certyfikatem nie została wczytana.";
			return false;
		}
	}
}
