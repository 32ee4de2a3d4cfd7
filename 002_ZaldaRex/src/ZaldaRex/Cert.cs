using System.IO;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;



namespace ZaldaRex
{
	class Cert
	{
		////
		// Init properties
		///
		private string path     = "";
		/// <summary>
		/// Cert(path) opens the key store with this empty password.
		/// </summary>
		private string password = ""; 
		
		///
		// Get-Set properties
		///

      AsymmetricKeyParameter akp;
		public AsymmetricKeyParameter Akp
		{
			get
			{
				return this.akp;
			}
		}

      X509Certificate[] chain;
		public X509Certificate[] Chain
		{
			get
			{
				return this.chain;
			}
		}

	   public string Path
		{
			get
			{
				return this.path; 
			}
			
		}
		
		
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}

		/// <summary>
		/// Decript pfx certificate
		/// </summary>
		private void processCert()
		{

			string alias = null;

			// Create a new certificate store, which will access a certificate file
			Pkcs12Store store = new Pkcs12StoreBuilder().Build();
			store.Load(new FileStream(Path, FileMode.Open, FileAccess.Read), this.password.ToCharArray());

			// Note that we choose the  certificate that has a key associated.
			foreach (string al in store.Aliases)
			{
				alias = al;

				if (store.IsKeyEntry(alias)) break;

			}

			akp = store.GetKey(alias).Key;

			////
			// Get the certificate chain and save into X509Chain
			X509CertificateEntry[] ce = store.GetCertificateChain(alias);
			chain = new X509Certificate[ce.Length];
 
			for (int i = 0; i < ce.Length; ++i)
			{
				chain[i] = ce[i].Certificate;
			}
		}

		/// <summary>
		/// Loads nothing, so Akp and Chain stay null.
		/// </summary>
		public Cert()
		{
		}


		public Cert(string cpath)
		{
			this.path = cpath;
			processCert();
		}

		public Cert(string cpath, string cpassword)
		{
			this.path = cpath;
			this.Password = cpassword; 
			processCert();
		}
	}
}
