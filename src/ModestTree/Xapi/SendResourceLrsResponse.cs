/*
 * Result of a send request: a response code plus error text.
 */
namespace ModestTree.Xapi
{
    public class SendResourceLrsResponse
    {
        public XapiResponseCodes Response;
        public string ErrorMessage;
    }
}
