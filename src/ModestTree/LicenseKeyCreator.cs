/*
 * Generates a fresh 2048-bit RSA key pair and returns it as XML including the private parameters.
 */
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace ModestTree
{
    public class LicenseKeyCreator : ILicenseKeyCreator
    {
        public Task<string> CreateLicenseKeyXml(int bits)
        {
            var rsaProvider = new RSACryptoServiceProvider(2048);
            return Task.FromResult(rsaProvider.ToXmlString(true));
        }
    }
}
