/*
 * Pairs an agent with a profile id for an agent profile request; Create asserts a non-null,
 * agent-type actor and a non-empty profile id.
 */
namespace ModestTree.Xapi
{
    public class AgentProfileRequestData
    {
        public ActorData Agent;
        public string ProfileId;

        public static AgentProfileRequestData Create(ActorData agent, string profileId)
        {
            Assert.That(agent != null, "An Agent is a required agent profile parameter");
            // The message is formatted before the call and reads agent.ActorType, so it relies on
            // the null check above.
            Assert.That(agent.ActorType == ActorData.ActorTypes.Agent, string.Format("Actor MUST be of type Agent for the agent profile parameter, found type '{0}'", agent.ActorType));
            Assert.That(!string.IsNullOrEmpty(profileId), "ProfileId is a required activity profile parameter");

            return new AgentProfileRequestData { Agent = agent, ProfileId = profileId };
        }
    }
}
