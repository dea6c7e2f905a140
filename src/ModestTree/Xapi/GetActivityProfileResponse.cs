/*
 * Two result shapes for fetched resources. One holds raw bytes with a content type, the other
 * holds JSON text, and both carry a hash and error text.
 */
namespace ModestTree.Xapi
{
    public class GetResourceLrsResponse
    {
        public XapiResponseCodes Response;
        public string ResourceHash;
        public string ContentType;
        public byte[] Data;
        public string ErrorMessage;
    }

    public class GetJsonResourceLrsResponse
    {
        public XapiResponseCodes Response;
        public string ResourceHash;
        public string JsonData;
        public string ErrorMessage;
    }
}
