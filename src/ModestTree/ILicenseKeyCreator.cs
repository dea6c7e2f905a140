using System.Threading.Tasks;

namespace ModestTree
{
    /// <summary>
    /// Makes a new RSA key pair of the given size, as XML.
    /// </summary>
    public interface ILicenseKeyCreator
    {
        Task<string> CreateLicenseKeyXml(int bits);
    }
}
