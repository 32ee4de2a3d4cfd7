/*
 * Keeps one key and IV between calls: CreateKey must run before AES_Encrypt, which encrypts with
 * whatever CreateKey last stored. The other methods stand alone and work on files or certificates
 * passed by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace XadesXml
{
    /// <summary>
    /// Szyfrowanie dokumentów JPK i e-Sprawozdań: klucz AES-256 (CBC, PKCS#7) z losowego ciągu,
    /// klucz zaszyfrowany RSA certyfikatem MF, skróty SHA-256 i MD5, podział pliku na części.
    /// </summary>
    public class AesEncrypt
    {
        public string LastVector = "";
        private byte[] aKey;
        private byte[] aIV;

        /// <summary>
        /// Each random byte picks a character by modulo 62: byte 200 gives 200 % 62 = 14, the
        /// letter O. A length of 0 gives an empty string.
        /// </summary>
        public string RandomString(int nLen)
        {
            const string cZnaki = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            byte[] aLos = new byte[nLen];
            using (RandomNumberGenerator oRng = RandomNumberGenerator.Create())
                oRng.GetBytes(aLos);
            StringBuilder oWynik = new StringBuilder();
            foreach (byte b in aLos)
                oWynik.Append(cZnaki[b % cZnaki.Length]);
            return oWynik.ToString();
        }

        public X509Certificate2 RSA_GertCert(string cCrtFile)
        {
            return new X509Certificate2(cCrtFile);
        }

        /// <summary>
        /// Returns the Base64 form of the 32-byte digest, a 44-character string.
        /// </summary>
        public string Get_Sha256_File(string cFile)
        {
            using (SHA256 oSha = SHA256.Create())
            using (FileStream oPlik = File.OpenRead(cFile))
                return Convert.ToBase64String(oSha.ComputeHash(oPlik));
        }

        /// <summary>
        /// Tekst zaszyfrowany kluczem publicznym certyfikatu (PKCS#1 v1.5 albo OAEP), w Base64.
        /// </summary>
        public string RSA_EncryptString(string cText, string cCrtFile, bool lPkcs1)
        {
            // Text is encoded as UTF-8 first; lPkcs1 false selects OAEP with SHA-1.
            using (RSA oRsa = RSA_GertCert(cCrtFile).GetRSAPublicKey())
                return Convert.ToBase64String(oRsa.Encrypt(Encoding.UTF8.GetBytes(cText), lPkcs1 ? RSAEncryptionPadding.Pkcs1 : RSAEncryptionPadding.OaepSHA1));
        }

        /// <summary>
        /// Klucz AES z pierwszych nSize bajtów tekstu i nowy losowy wektor IV (LastVector, Base64).
        /// </summary>
        public void CreateKey(string cKey, int nSize)
        {
            aKey = new byte[nSize];
            // The key is the UTF-8 prefix of cKey, zero-padded when shorter: nSize 32 with a
            // 10-character ASCII string gives 10 text bytes and 22 zero bytes.
            Array.Copy(Encoding.UTF8.GetBytes(cKey), aKey, Math.Min(nSize, Encoding.UTF8.GetByteCount(cKey)));
            // Each call draws a new 16-byte IV, which LastVector exposes as 24 Base64 characters.
            aIV = new byte[16];
            using (RandomNumberGenerator oRng = RandomNumberGenerator.Create())
                oRng.GetBytes(aIV);
            LastVector = Convert.ToBase64String(aIV);
        }

        public byte[] AES_Encrypt(byte[] aData)
        {
            using (Aes oAes = Aes.Create())
            {
                // KeySize follows the key length, so nSize must be 16, 24 or 32 for AES to accept
                // the key.
                oAes.KeySize = aKey.Length * 8;
                oAes.Key = aKey;
                oAes.IV = aIV;
                oAes.Mode = CipherMode.CBC;
                oAes.Padding = PaddingMode.PKCS7;
                // PKCS7 padding rounds output up to the next 16-byte block: 20 bytes become 32 and
                // 32 bytes become 48. All calls between two CreateKey calls share one IV.
                using (ICryptoTransform oEnc = oAes.CreateEncryptor())
                    return oEnc.TransformFinalBlock(aData, 0, aData.Length);
            }
        }

        /// <summary>
        /// Dzieli plik na części po nSize bajtów: plik.001, plik.002, ...
        /// </summary>
        public List<string> SplitFile(string cFile, int nSize)
        {
            List<string> aCzesci = new List<string>();
            byte[] aBufor = new byte[nSize];
            using (FileStream oPlik = File.OpenRead(cFile))
            {
                int nIle;
                // A 2500-byte file with nSize 1000 yields .001 and .002 of 1000 bytes each and
                // .003 of 500; an empty file yields no parts, and File.Create overwrites parts
                // left from an earlier split.
                while ((nIle = oPlik.Read(aBufor, 0, nSize)) > 0)
                {
                    string cCzesc = cFile + "." + (aCzesci.Count + 1).ToString("000");
                    using (FileStream oCzesc = File.Create(cCzesc))
                        oCzesc.Write(aBufor, 0, nIle);
                    aCzesci.Add(cCzesc);
                }
            }
            return aCzesci;
        }

        public byte[] GetMd5(string cFile)
        {
            // Reads the whole file into memory and returns the raw 16-byte digest, not text.
            using (MD5 oMd5 = MD5.Create())
                return oMd5.ComputeHash(File.ReadAllBytes(cFile));
        }
    }
}
