/*
 * Result of an about request: code, returned about data, error text.
 */
namespace ModestTree.Xapi
{
    public class GetAboutLrsResponse
    {
        public XapiResponseCodes Response;
        public AboutData AboutData;
        public string ErrorMessage;
    }
}
