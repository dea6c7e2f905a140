/*
 * Result of an agents request: code, person data, error text.
 */
namespace ModestTree.Xapi
{
    public class GetAgentsLrsResponse
    {
        public XapiResponseCodes Response;
        public PersonData PersonData;
        public string ErrorMessage;
    }
}
