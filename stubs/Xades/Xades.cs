// Stand-in for the XAdES library the signing code calls (one API under the names Microsoft.Xades,
// Clipper.Xades, DssNet.Xades, Rdp.Xades and AsItc.Xades): XAdES-BES qualifying properties
// (ETSI TS 101 903 v1.3.2) written into a ds:Object, signed through a reference to SignedProperties.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
	/// <summary>
	/// Only three masks exist here, while the library's enum has many more checks, such as those on
	/// the signing certificate and time stamps.
	/// </summary>
	public enum XadesCheckSignatureMasks { None = 0, CheckXmldsigSignature = 1, CheckSignedPropertiesReference = 2 }

	public class DigestMethod
	{
		public string Algorithm { get; set; }
	}

	public class CertDigest
	{
		public CertDigest() { DigestMethod = new DigestMethod(); }

		public DigestMethod DigestMethod { get; private set; }
		public byte[] DigestValue { get; set; }
	}

	public class IssuerSerial
	{
		public string X509IssuerName { get; set; }
		public string X509SerialNumber { get; set; }
	}

	public class Cert
	{
		public Cert() { CertDigest = new CertDigest(); IssuerSerial = new IssuerSerial(); }

		public CertDigest CertDigest { get; private set; }
		public IssuerSerial IssuerSerial { get; private set; }
	}

	public class CertCollection : List<Cert> { }

	public class SigningCertificate
	{
		public SigningCertificate() { CertCollection = new CertCollection(); }

		public CertCollection CertCollection { get; private set; }
	}

	public class SignaturePolicyIdentifier
	{
		public bool SignaturePolicyImplied { get; set; }
	}

	public class SignedSignatureProperties
	{
		public SignedSignatureProperties()
		{
			SigningCertificate = new SigningCertificate();
			SignaturePolicyIdentifier = new SignaturePolicyIdentifier();
			SigningTime = DateTime.Now;
		}

		public DateTime SigningTime { get; set; }
		public SigningCertificate SigningCertificate { get; private set; }
		public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; private set; }
	}

	public class DataObjectFormat
	{
		public string ObjectReferenceAttribute { get; set; }
		public string Description { get; set; }
		public string MimeType { get; set; }
		public string Encoding { get; set; }
	}

	public class DataObjectFormatCollection : List<DataObjectFormat> { }

	public class SignedDataObjectProperties
	{
		public SignedDataObjectProperties() { DataObjectFormatCollection = new DataObjectFormatCollection(); }

		public DataObjectFormatCollection DataObjectFormatCollection { get; private set; }
	}

	public class SignedProperties
	{
		public SignedProperties()
		{
			Id = "SignedPropertiesId";
			SignedSignatureProperties = new SignedSignatureProperties();
			SignedDataObjectProperties = new SignedDataObjectProperties();
		}

		public string Id { get; set; }
		public SignedSignatureProperties SignedSignatureProperties { get; private set; }
		public SignedDataObjectProperties SignedDataObjectProperties { get; private set; }
	}

	/// <summary>
	/// Here this class has no members and GetXml writes no UnsignedProperties. The library's class
	/// instead holds counter signatures, time stamps and other unsigned values and writes them out.
	/// </summary>
	public class UnsignedSignatureProperties { }

	public class UnsignedProperties
	{
		public UnsignedProperties() { UnsignedSignatureProperties = new UnsignedSignatureProperties(); }

		public UnsignedSignatureProperties UnsignedSignatureProperties { get; private set; }
	}

	public class QualifyingProperties
	{
		public QualifyingProperties() { SignedProperties = new SignedProperties(); UnsignedProperties = new UnsignedProperties(); }

		public string Target { get; set; }
		public SignedProperties SignedProperties { get; private set; }
		public UnsignedProperties UnsignedProperties { get; private set; }

		internal XmlElement GetXml(XmlDocument oDoc)
		{
			Func<XmlElement, string, string, XmlElement> fDodaj = (oRodzic, cNazwa, cTekst) =>
			{
				XmlElement e = cNazwa.StartsWith("ds:") ? oDoc.CreateElement(cNazwa.Substring(3), SignedXml.XmlDsigNamespaceUrl)
					: oDoc.CreateElement(XadesSignedXml.XadesPrefix, cNazwa, XadesSignedXml.XadesNamespaceUri);
				if (cTekst != null) e.InnerText = cTekst;
				oRodzic.AppendChild(e);
				return e;
			};
			XmlElement oQp = oDoc.CreateElement(XadesSignedXml.XadesPrefix, "QualifyingProperties", XadesSignedXml.XadesNamespaceUri);
			oQp.SetAttribute("Target", Target);
			XmlElement oSp = fDodaj(oQp, "SignedProperties", null);
			oSp.SetAttribute("Id", SignedProperties.Id);
			SignedSignatureProperties oSsp = SignedProperties.SignedSignatureProperties;
			XmlElement oSspX = fDodaj(oSp, "SignedSignatureProperties", null);
			fDodaj(oSspX, "SigningTime", oSsp.SigningTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
			XmlElement oSc = fDodaj(oSspX, "SigningCertificate", null);
			foreach (Cert c in oSsp.SigningCertificate.CertCollection)
			{
				XmlElement oCert = fDodaj(oSc, "Cert", null);
				XmlElement oDig = fDodaj(oCert, "CertDigest", null);
				fDodaj(oDig, "ds:DigestMethod", null).SetAttribute("Algorithm", c.CertDigest.DigestMethod.Algorithm);
				fDodaj(oDig, "ds:DigestValue", Convert.ToBase64String(c.CertDigest.DigestValue ?? new byte[0]));
				XmlElement oIs = fDodaj(oCert, "IssuerSerial", null);
				fDodaj(oIs, "ds:X509IssuerName", c.IssuerSerial.X509IssuerName);
				fDodaj(oIs, "ds:X509SerialNumber", c.IssuerSerial.X509SerialNumber);
			}
			if (oSsp.SignaturePolicyIdentifier.SignaturePolicyImplied)
				fDodaj(fDodaj(oSspX, "SignaturePolicyIdentifier", null), "SignaturePolicyImplied", null);
			if (SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Count > 0)
			{
				XmlElement oSdop = fDodaj(oSp, "SignedDataObjectProperties", null);
				foreach (DataObjectFormat f in SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection)
				{
					XmlElement oDof = fDodaj(oSdop, "DataObjectFormat", null);
					oDof.SetAttribute("ObjectReference", f.ObjectReferenceAttribute);
					if (!String.IsNullOrEmpty(f.Description)) fDodaj(oDof, "Description", f.Description);
					if (!String.IsNullOrEmpty(f.MimeType)) fDodaj(oDof, "MimeType", f.MimeType);
					if (!String.IsNullOrEmpty(f.Encoding)) fDodaj(oDof, "Encoding", f.Encoding);
				}
			}
			return oQp;
		}
	}

	public class XadesObject
	{
		public XadesObject() { QualifyingProperties = new QualifyingProperties(); }

		public string Id { get; set; }
		public QualifyingProperties QualifyingProperties { get; private set; }
	}

	public class XadesSignedXml : SignedXml
	{
		public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
		public const string XadesPrefix = "xades";
		public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

		private readonly XmlDocument oDokument;

		public XadesSignedXml() : base() { }

		public XadesSignedXml(XmlDocument document) : base(document) { oDokument = document; }

		/// <summary>Id given to the SignatureValue element of GetXml.</summary>
		public string SignatureValueId { get; set; }

		public void AddXadesObject(XadesObject xadesObject)
		{
			AddXadesObject(xadesObject, "");
		}

		/// <summary>Adds the qualifying properties as a ds:Object and signs them through a reference to SignedProperties.</summary>
		public void AddXadesObject(XadesObject xadesObject, string digestMethod)
		{
			XmlDocument oDoc = new XmlDocument();
			DataObject oObiekt = new DataObject();
			oObiekt.Id = xadesObject.Id;
			oObiekt.Data = new XmlNodeListWrapper(xadesObject.QualifyingProperties.GetXml(oDoc));
			AddObject(oObiekt);
			Reference oRef = new Reference("#" + xadesObject.QualifyingProperties.SignedProperties.Id);
			oRef.Type = SignedPropertiesType;
			oRef.AddTransform(new XmlDsigExcC14NTransform());
			if (!String.IsNullOrEmpty(digestMethod)) oRef.DigestMethod = digestMethod;
			AddReference(oRef);
		}

		/// <summary>Verifies the XML signature, which covers the SignedProperties through its reference.</summary>
		public bool XadesCheckSignature(XadesCheckSignatureMasks masks)
		{
			XmlNodeList aPodpisy = oDokument.GetElementsByTagName("Signature", XmlDsigNamespaceUrl);
			if (aPodpisy.Count == 0) return false;
			LoadXml((XmlElement)aPodpisy[0]);
			foreach (Reference r in SignedInfo.References)
				if (r.Type == SignedPropertiesType)
					return CheckSignature();
			return false;
		}

		public new XmlElement GetXml()
		{
			XmlElement oXml = base.GetXml();
			if (!String.IsNullOrEmpty(SignatureValueId))
				foreach (XmlElement e in oXml.GetElementsByTagName("SignatureValue", XmlDsigNamespaceUrl))
					e.SetAttribute("Id", SignatureValueId);
			return oXml;
		}

		/// <summary>Finds Id elements also in the objects not yet placed in the document (SignedProperties while signing).</summary>
		public override XmlElement GetIdElement(XmlDocument document, string idValue)
		{
			XmlElement oEl = document == null ? null : base.GetIdElement(document, idValue);
			if (oEl != null) return oEl;
			foreach (DataObject oObiekt in Signature.ObjectList)
			{
				XmlDocument oTmp = new XmlDocument { PreserveWhitespace = true };
				oTmp.AppendChild(oTmp.ImportNode(oObiekt.GetXml(), true));
				oEl = base.GetIdElement(oTmp, idValue);
				if (oEl != null) return oEl;
			}
			return null;
		}

		private class XmlNodeListWrapper : XmlNodeList
		{
			private readonly XmlNode oNode;

			public XmlNodeListWrapper(XmlNode node) { oNode = node; }
			public override int Count { get { return 1; } }
			public override XmlNode Item(int index) { return index == 0 ? oNode : null; }
			public override System.Collections.IEnumerator GetEnumerator() { yield return oNode; }
		}
	}
}
