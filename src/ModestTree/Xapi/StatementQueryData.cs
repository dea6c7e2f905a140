/*
 * Holds the filters for a statement query; each one is nullable or a reference, and null leaves
 * that filter unset.
 */
using System;
using System.Linq;

namespace ModestTree.Xapi
{
    // Model for query parameter for fetching statements from an LRS
    public class StatementQueryData
    {
        public string StatementId;
        public string VoidedStatementId;
        public ActorData AgentData;
        public string VerbId;
        public string ActivityId;
        public string Registration;
        public bool? RelatedActivities;
        public bool? RelatedAgents;
        public DateTime? SinceDate;
        public DateTime? UntilDate;
        public int? QueryResponseLimit;
        public string Format;
        public bool? IncludeAttachments;
        public bool? SortAscending;

        /// <summary>
        /// Sets only the agent, verb, activity and registration filters; every other filter stays
        /// null.
        /// </summary>
        public static StatementQueryData Create(ActorData agent, string verbId, string activityId, string registration)
        {
            return new StatementQueryData
            {
                AgentData = agent,
                VerbId = verbId,
                ActivityId = activityId,
                Registration = registration
            };
        }
    }
}
