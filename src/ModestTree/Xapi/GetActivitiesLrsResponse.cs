/*
 * Result of an activity request: code, activity data, error text.
 */
namespace ModestTree.Xapi
{
    public class GetActivitiesLrsResponse
    {
        public XapiResponseCodes Response;
        public ActivityData ActivityData;
        public string ErrorMessage;
    }
}
