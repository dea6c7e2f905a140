/*
 * Wraps the agent for an agents request. Create asserts the actor is non-null and of agent type,
 * and names the actual type in the message.
 */
namespace ModestTree.Xapi
{
    public class AgentsRequestData
    {
        public ActorData Agent;

        public static AgentsRequestData Create(ActorData agent)
        {
            Assert.That(agent != null, "An Agent is a required agents parameter");
            Assert.That(agent.ActorType == ActorData.ActorTypes.Agent, string.Format("Actor MUST be of type Agent for the agents parameter, found type '{0}'", agent.ActorType));

            return new AgentsRequestData { Agent = agent };
        }
    }
}
