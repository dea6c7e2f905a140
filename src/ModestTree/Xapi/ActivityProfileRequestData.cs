/*
 * Carries the activity and profile identifiers for an activity profile request; Create asserts
 * both are non-empty before building the value.
 */
namespace ModestTree.Xapi
{
    public class ActivityProfileRequestData
    {
        public string ActivityId;
        public string ProfileId;

        public static ActivityProfileRequestData Create(string activityId, string profileId)
        {
            Assert.That(!string.IsNullOrEmpty(activityId), "ActivityId is a required activity profile parameter");
            Assert.That(!string.IsNullOrEmpty(profileId), "ProfileId is a required activity profile parameter");

            return new ActivityProfileRequestData { ActivityId = activityId, ProfileId = profileId };
        }
    }
}
