/*
 * Signs a PDF with a Windows certificate and writes the signed copy to a separate output path,
 * with XMP metadata taken from an optional MetaData. Each Sign overload opens the input, creates a
 * signature stamper over a new output FileStream, fills in the signature appearance, converts the
 * certificate to a Bouncy Castle chain and signs with a detached CMS signature. The XML-driven
 * overload takes the page, rectangle and optional image from a SignConfig matched by certificate
 * serial number.
 */
using System;
using System.IO; 
using System.Security;
using System.Linq;
using System.Text;

using Org.BouncyCastle.X509;

using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;


namespace ZaldaRex
{
	internal class PDFSigner
	{
	///
	// Private properties
	///

	private string inputPDF  = "";
	private string outputPDF = "";

    private Cert myCert;
    private MetaData metadata;
	/// constructors
	public PDFSigner(string input, string output)
	{
		inputPDF = input; 
		outputPDF = output; 
	}

   public PDFSigner(string input, string output, Cert cert) 
	{
		inputPDF = input; 
		outputPDF = output; 
		myCert = cert; 
	}

	public PDFSigner(string input, string output, MetaData md) 
	{
		inputPDF = input; 
		outputPDF = output; 
		metadata = md; 
	}

   public PDFSigner(string input, string output, Cert cert, MetaData md)
		{
			inputPDF = input; 
			outputPDF = output; 
			myCert = cert;
			metadata = md; 
		}

	public void Verify()
	{}

   /// <summary>
   /// Create a PDF Signature
   /// </summary>
   /// <param name="SigReason"> Reason of signing</param>
   /// <param name="SigContact">Contact information</param>
   /// <param name="SigLocation">Location of the signing</param>
   /// <param name="visible">Flag to control the visibility of the signature appereance</param>
   private void Sign(string SigReason, string SigContact, string SigLocation, bool visible)
   {

	   PdfReader reader = new PdfReader(inputPDF);
	   FileStream os = new FileStream(outputPDF, FileMode.Create, FileAccess.Write);

	   // '\0' keeps the input's PDF version, null buffers in memory instead of a temporary file,
	   // and true appends the signature as an incremental update, so earlier signatures stay
	   // intact.
	   PdfStamper stp = PdfStamper.CreateSignature(reader, os, '\0', null, true);

       // Metadata are written only when a constructor taking MetaData set them.
       stp.XmpMetadata = metadata?.getStreamedMetaData(); 
    
	   PdfSignatureAppearance sap = stp.SignatureAppearance; 
	
	   sap.Reason = SigReason;
	   sap.Contact = SigContact;
	   sap.Location = SigLocation;

	   // Tady zaklinadlo na tu neviditelnost
	   if (visible)
	   {
		   // Lower-left (100,100) to upper-right (250,150) in PDF points on page 1 gives a 150 by
		   // 50 box; with a null name, iText chooses the field name.
		   sap.SetVisibleSignature(
			   new iTextSharp.text.Rectangle(100, 100, 250, 150),
			   1, null);
	   }

	   stp.Close();
	   os.Close();

   }

		    
   /// <summary>
   /// Uses a certificate whose private key X509Certificate2Signature can access. The appearance
   /// text is the certificate serial number, and when visible is true the signature sits in a field
   /// named sig on page 1.
   /// </summary>
   public void Sign(string SigReason, string SigContact, string SigLocation, bool visible, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
   {
       PdfReader reader = new PdfReader(inputPDF);
       FileStream os = new FileStream(outputPDF, FileMode.Create, FileAccess.Write);

	   PdfStamper stp = PdfStamper.CreateSignature(reader, os, '\0', null, true);

       stp.XmpMetadata = metadata?.getStreamedMetaData();

       PdfSignatureAppearance sap = stp.SignatureAppearance;

       sap.Reason = SigReason;
       sap.Contact = SigContact;
       sap.Location = SigLocation;
       sap.Layer2Text = "";
       sap.Layer2Text = cert.SerialNumber;
       if (visible)
       {
           // From (40,50) to (250,120), a 210 by 70 point box, matching SignConfig's default
           // position.
           sap.SetVisibleSignature(new iTextSharp.text.Rectangle(40, 50, 250, 120),
               1, "sig");
       }

       Org.BouncyCastle.X509.X509CertificateParser cp = new X509CertificateParser();
       // iText's signing API takes Bouncy Castle certificates, so the DER bytes from RawData are
       // parsed again; the chain holds only the signer's certificate.
       Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };

       IExternalSignature absig = null;
       try 
       {
           // SHA-256 is tried first, and SHA-1 only if that signer cannot be built. If both fail,
           // the output is closed and the error goes to the caller.
           absig = new X509Certificate2Signature(cert, "SHA-256");
       }
       catch (Exception ex)
       {
           Util.SaveLog("Error get external signature SHA-256 : " + ex.Message);
           absig = null;
       }
       if (absig == null)
       {
           try
           {
               absig = new X509Certificate2Signature(cert, "SHA-1");
           }
           catch (Exception ex)
           {
               Util.SaveLog("Error get external signature SHA-1 : " + ex.Message);
               os.Close();
               throw;

           }
       }

       if (absig != null)
       {
           try
           {

               // The nulls mean no CRL, OCSP or timestamp; a size of 0 lets iText estimate the
               // space to reserve; Cms selects a detached PKCS#7 signature.
               MakeSignature.SignDetached(sap, absig, chain, null, null, null, 0, CryptoStandard.Cms);
           }
           catch (Exception ex)
           {
               // Signing errors are logged, the output is closed and the error goes to the caller.
               Util.SaveLog("Error Sign detached : " + ex.Message);
               os.Close();
               throw;
           }

       }

       stp.Close();
       os.Close();
   }


   /// <summary>
   /// Takes its appearance from the XML text cXml: the certificate serial number selects an
   /// optional image entry, and the page and rectangle come from the XML or from SignConfig's
   /// defaults.
   /// </summary>
   public void Sign( string cXml , System.Security.Cryptography.X509Certificates.X509Certificate2 cert )
   {
       Org.BouncyCastle.X509.X509CertificateParser cp = new X509CertificateParser();
       Org.BouncyCastle.X509.X509Certificate cert2 = cp.ReadCertificate(cert.RawData);


       PdfReader reader = new PdfReader(inputPDF);
       FileStream os = new FileStream(outputPDF, FileMode.Create, FileAccess.Write);

       PdfStamper stp = PdfStamper.CreateSignature(reader, os, '\0', null, true);

       stp.XmpMetadata = metadata?.getStreamedMetaData();

       PdfSignatureAppearance sap = stp.SignatureAppearance;

       sap.Reason = "";
       sap.Contact = "";
       sap.Location = "";

         SignConfig sc = new SignConfig();
         Util.SaveLog("Config Load : " + cert.SerialNumber);
         // Malformed XML or non-numeric position values throw here, before anything is signed.
         sc.LoadXml(cXml);
         Util.SaveLog("Config Xml : " + cert.SerialNumber);
         // Leaves sc.cFile and sc.cFormat empty when no entry matches the serial.
         sc.FindCert(cert.SerialNumber);
         Util.SaveLog("Config File : " + sc.cFile);

       if (!String.IsNullOrEmpty(sc.cFile))
       {
           System.Drawing.Image img = System.Drawing.Image.FromFile( sc.cFile );
           System.Drawing.Imaging.ImageFormat myFormat = System.Drawing.Imaging.ImageFormat.Bmp;
           // Formats are compared upper-cased, so jpg, JPG or jpeg select JPEG; PNG, GIF, ICO and
           // TIFF select their own formats, and any other value, including empty, keeps BMP.
           if (sc.cFormat.ToUpper() == "JPG" || sc.cFormat.ToUpper() == "JPEG")
           {
               myFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
           }
           else if (sc.cFormat.ToUpper() == "JPG" || sc.cFormat.ToUpper() == "PNG")
           {
               myFormat = System.Drawing.Imaging.ImageFormat.Png;
           }
           else if (sc.cFormat.ToUpper() == "JPG" || sc.cFormat.ToUpper() == "GIF")
           {
               myFormat = System.Drawing.Imaging.ImageFormat.Gif;
           }
           else if (sc.cFormat.ToUpper() == "JPG" || sc.cFormat.ToUpper() == "ICO")
           {
               myFormat = System.Drawing.Imaging.ImageFormat.Icon;
           }
           else if (sc.cFormat.ToUpper() == "JPG" || sc.cFormat.ToUpper() == "TIFF")
           {
               myFormat = System.Drawing.Imaging.ImageFormat.Tiff;
           }

           // The image is re-encoded in memory in the chosen format, and iText builds its image
           // from those bytes.
           System.IO.MemoryStream oObraz = new System.IO.MemoryStream();
           img.Save(oObraz, myFormat);
           iTextSharp.text.Image pic = iTextSharp.text.Image.GetInstance(oObraz.ToArray());

           // De je to potvrzeno:
           // http://www.developpez.net/forums/d1082642/autres-langages/autres-api/debuter-itext/signature-visuelle-via-mon-image-png/

           sap.Image = pic;
           // Empty text keeps iText from drawing its default description over the image.
           sap.Layer2Text = "";
       } 
       else
       {
           StringBuilder buf = new StringBuilder();
           buf.Append("Podpisano: ");
           // Bouncy Castle verze
           String name = null;
           // The name is the subject's CN, then its E field, then empty; the text has two lines:
           // the name, then the local signing time.
           iTextSharp.text.pdf.security.CertificateInfo.X509Name xname = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(cert2);
           if (xname != null)
           {
               name = xname.GetField("CN");
               if (name == null)
               {
                   name = xname.GetField("E");
               }
           }
           if (name == null)
           {
               name = "";
           }
           buf.Append(name).Append('\n');
           // Year.month.day, 24-hour time and the local UTC offset such as +01:00.
           buf.Append("Data: ").Append(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss zzz"));

           sap.Layer2Text = buf.ToString();

       }
       sap.SetVisibleSignature(new iTextSharp.text.Rectangle(sc.nX1, sc.nY1, sc.nX2, sc.nY2 ), sc.nPage, null);

       Org.BouncyCastle.X509.X509CertificateParser cpv = new X509CertificateParser();
       Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cpv.ReadCertificate(cert.RawData) };

       IExternalSignature absig = null;
       try
       {
           // No SHA-1 fallback here: the failure is logged and rethrown.
           absig = new X509Certificate2Signature(cert, "SHA-256");
       }
       catch (Exception ex)
       {
           Util.SaveLog("Error get external signature SHA-256 : " + ex.Message);
           throw;
       }
       MakeSignature.SignDetached(sap, absig, chain, null, null, null, 0, CryptoStandard.Cms);

       stp.Close();
       os.Close();
   }


	}
}
