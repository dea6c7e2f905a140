/*
 * Identifies a state document by activity, agent, state id and an optional registration. Create
 * asserts that the activity id and state id are non-empty and that the agent is a non-null
 * agent-type actor. Registration defaults to null and is stored without checks.
 */
using ModestTree.Util;

namespace ModestTree.Xapi
{
    public class StateRequestData
    {
        public string ActivityId;
        public ActorData Agent;
        public string Registration;
        public string StateId;

        public static StateRequestData Create(string activityId, ActorData agent, string stateId, string registration = null)
        {
            Assert.That(!string.IsNullOrEmpty(activityId), "ActivityId is a required state request parameter");
            Assert.That(!string.IsNullOrEmpty(stateId), "StateId is a required state request parameter");
            Assert.That(agent != null, "Agent is a required state request parameter");
            Assert.That(agent.ActorType == ActorData.ActorTypes.Agent, "Given actor data must of be of type Agent");

            return new StateRequestData { ActivityId = activityId, Agent = agent, StateId = stateId, Registration = registration };
        }
    }
}
