/*
 * Result of a delete request: a response code plus error text.
 */
namespace ModestTree.Xapi
{
    public class DeleteResourceLrsResponse
    {
        public XapiResponseCodes Response;
        public string ErrorMessage;

    }
}
