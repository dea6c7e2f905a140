/*
 * Converts RSA keys to and from the RSAKeyValue XML form, with every key parameter written as
 * Base64, and encrypts or decrypts small byte blocks with RSA. ToXmlString and FromXmlString
 * mirror each other, so text written by one can be read back by the other. EncodeData loads the
 * receiver's public key through FromXmlString, while DecodeData takes already parsed
 * RSAParameters. Both use PKCS#1 v1.5 padding, so data encrypted by one is read back by the other.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ChainOfTrust.Util
{
    public class RsaUtil
    {
        /// <summary>
        /// Export the (xml)string version of given RSA crypto service provider.
        /// </summary>
        /// <param name="rsa"></param>
        /// <param name="includePrivateParameters"></param>
        /// <returns></returns>
        public string ToXmlString(RSACryptoServiceProvider rsa, bool includePrivateParameters = false)
        {
            // Asking for private parameters from a provider that holds only a public key makes
            // ExportParameters throw a CryptographicException.
            RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);

            if (includePrivateParameters)
            {
                // The private form writes all eight parameters. Their order does not matter to
                // FromXmlString, which matches child elements by name.
                return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                    Convert.ToBase64String(parameters.Modulus),
                    Convert.ToBase64String(parameters.Exponent),
                    Convert.ToBase64String(parameters.P),
                    Convert.ToBase64String(parameters.Q),
                    Convert.ToBase64String(parameters.DP),
                    Convert.ToBase64String(parameters.DQ),
                    Convert.ToBase64String(parameters.InverseQ),
                    Convert.ToBase64String(parameters.D));
            }
            // The public form holds only the modulus and exponent, which is enough for EncodeData
            // to encrypt.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
            Convert.ToBase64String(parameters.Modulus),
            Convert.ToBase64String(parameters.Exponent));
        }

        /// <summary>
        /// Import the key from given RSA service provider and XML string version of key.
        /// </summary>
        /// <param name="rsa"></param>
        /// <param name="xmlString"></param>
        public void FromXmlString(RSACryptoServiceProvider rsa, string xmlString)
        {
            var parameters = new RSAParameters();

            var xmlDoc = new XmlDocument();
            // With no resolver set, nothing the XML refers to outside itself is fetched while it
            // loads.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            // The root name must be exactly RSAKeyValue, matched case-sensitively. Child elements
            // with any other name fall through the switch and are ignored.
            if (xmlDoc.DocumentElement.Name.Equals("RSAKeyValue"))
            {
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        // Elements that are missing leave their parameter null, and empty ones are
                        // set to null. A public-only document therefore imports as a public-only
                        // key.
                        case "Modulus": parameters.Modulus = GetRsaKeyParameter(node.InnerText); break;
                        case "Exponent": parameters.Exponent = GetRsaKeyParameter(node.InnerText); break;
                        case "P": parameters.P = GetRsaKeyParameter(node.InnerText); break;
                        case "Q": parameters.Q = GetRsaKeyParameter(node.InnerText); break;
                        case "DP": parameters.DP = GetRsaKeyParameter(node.InnerText); break;
                        case "DQ": parameters.DQ = GetRsaKeyParameter(node.InnerText); break;
                        case "InverseQ": parameters.InverseQ = GetRsaKeyParameter(node.InnerText); break;
                        case "D": parameters.D = GetRsaKeyParameter(node.InnerText); break;
                    }
                }
            }
            else
            {
                throw new Exception("Invalid XML RSA key.");
            }

            rsa.ImportParameters(parameters);
        }

        /// <summary>
        /// Encode given string data using RSA public key.<br/>
        /// 
        /// </summary>
        /// <param name="strData"></param>
        /// <param name="receiverPubKey"></param>
        /// <returns></returns>
        public byte[] EncodeData(string strData, string receiverPubKey)
        {
            // PKCS#1 v1.5 limits the plaintext to the key size in bytes minus 11. For a 2048-bit
            // key that is 256 - 11 = 245 UTF-8 bytes, and longer input makes Encrypt throw.
            var data = Encoding.UTF8.GetBytes(strData);
            using (var rsaProvider = new RSACryptoServiceProvider())
            {
                FromXmlString(rsaProvider, receiverPubKey);
                // The value false selects PKCS#1 v1.5 padding instead of OAEP, and DecodeData must
                // use the same padding.
                return rsaProvider.Encrypt(data, false);
            }
        }

        /// <summary>
        /// Decode data with private key
        /// </summary>
        /// <param name="encodedData"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public byte[] DecodeData(byte[] encodedData, RSAParameters privateKey)
        {
            using (var rsaProvider = new RSACryptoServiceProvider())
            {
                // The parameters must include the private values, or Decrypt cannot succeed.
                rsaProvider.ImportParameters(privateKey);
                return rsaProvider.Decrypt(encodedData, false);
            }
        }

        private byte[] GetRsaKeyParameter(string innerText)
        {
            // Null or empty text maps to null, so the parameter stays unset. Text that is not
            // valid Base64 makes FromBase64String throw a FormatException.
            if (string.IsNullOrEmpty(innerText))
            {
                return null;
            }

            return Convert.FromBase64String(innerText);
        }
    }
}
