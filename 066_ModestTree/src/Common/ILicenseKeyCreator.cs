using System.Threading.Tasks;

namespace ModestTree
{
    /// <summary>
    /// Makes the key pair, as RSA key XML, that the licence helper signs its local licences with.
    /// </summary>
    public interface ILicenseKeyCreator
    {
        Task<string> CreateLicenseKeyXml(int bits);
    }
}
