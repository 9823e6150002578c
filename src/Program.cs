/*
 * Checks whether the XML file named by the first command-line argument carries a valid XML digital
 * signature whose RSA key has the same public key token as the running assembly. Main returns 1
 * only when GetLicense succeeds, and 0 otherwise. GetLicense passes an existing path to
 * DeserializeXML. DeserializeXML rebuilds the signer's key from the signature's KeyInfo and
 * compares its token with the assembly's before checking the signature. Any exception along the
 * way yields false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace TeltaLio.Alvirex.CheckLicense
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
           
            if (args != null && args.Length > 0)
            {
                if (GetLicense(args[0]))
                {
                    return 1;
                }
                else
                    return 0;
            }
            else
                return 0;
        }

        public static bool GetLicense(string licensePath)
        {
            if (File.Exists(licensePath))
            {
                return DeserializeXML(licensePath);
            }
            else
                return false;
        }

       /// <summary>
       /// Turns each byte into two uppercase hex digits in array order, so a token of 8 bytes gives
       /// 16 characters.
       /// </summary>
       static string GetKeyTokenString(byte[] keytoken)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in keytoken)
                sb.Append(b.ToString("X02"));
            return sb.ToString();
        }

        static string GetPublicKeyToken(RSAParameters rsaParameters)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((uint)0x00002400);
            bw.Write((uint)0x00008004);
            // Counts the modulus plus 20 header bytes (8 blob header, 12 RSA1 header), so a
            // 128-byte modulus gives 148.
            bw.Write(rsaParameters.Modulus.Length + 20);
            bw.Write((byte)0x06);
            bw.Write((byte)0x02);
            bw.Write((ushort)0x0000);
            bw.Write((uint)0x00002400);
            bw.Write("RSA1".ToCharArray());
            bw.Write((uint)(rsaParameters.Modulus.Length * 8));
            // Key parameters are big-endian while the blob is little-endian, so exponent 01 00 01
            // becomes 01 00 01 00 after reversing and padding to 4 bytes.
            byte[] exp = (byte[])rsaParameters.Exponent.Clone();
            Array.Reverse(exp);
            byte[] validexp = new byte[4];
            exp.CopyTo(validexp, 0);
            bw.Write(validexp);
            byte[] mod = (byte[])rsaParameters.Modulus.Clone();
            Array.Reverse(mod);
            bw.Write(mod);
            HashAlgorithm sha1 = new SHA1CryptoServiceProvider();
            byte[] hashsha1 = sha1.ComputeHash(ms.ToArray());
            ms.Close();
            MemoryStream ms1 = new MemoryStream(hashsha1);
            // The token is the last 8 bytes of the SHA-1 hash; reading them as a little-endian
            // ulong and printing X16 emits them in reverse order.
            ms1.Seek(-8, SeekOrigin.End);
            BinaryReader br = new BinaryReader(ms1);
            ulong token = br.ReadUInt64();
            ms1.Close();
            return token.ToString("X16");
        }

        private static bool DeserializeXML(string filename)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Without a resolver, external DTDs and entities are not fetched while loading.
                doc.XmlResolver = null;
                doc.Load(filename);

                SignedXml signedXml = new SignedXml(doc);
                // If no Signature element exists, LoadXml fails and the check returns false.
                XmlNode node = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
                try
                {
                    signedXml.LoadXml((XmlElement)node);
                }
                catch
                {
                    return false;
                }

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(signedXml.KeyInfo.GetXml().GetElementsByTagName("RSAKeyValue", SignedXml.XmlDsigNamespaceUrl)[0].OuterXml);


                var pk = GetPublicKeyToken(rsa.ExportParameters(false));
                var cpk = GetKeyTokenString(Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken());
                // The key token is compared before the signature, so a document correctly signed
                // with any other key is rejected.
                if (pk.ToLower() != cpk.ToLower())
                    return false;

                if (signedXml.CheckSignature(rsa))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
