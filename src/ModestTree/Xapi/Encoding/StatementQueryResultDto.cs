/*
 * One page of a statement query response: the returned statements plus the "more" link that
 * BuildGetMoreStatementsUrl turns into the next page's address.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class StatementQueryResultDto
    {
        [JsonProperty("statements", NullValueHandling = NullValueHandling.Include)]
        public List<StatementDto> Statements { get; set; }

        /// <summary>
        /// Include writes a null link explicitly.
        /// </summary>
        [JsonProperty("more", NullValueHandling = NullValueHandling.Include)]
        public string MoreIrl { get; set; }

        [JsonConstructor]
        public StatementQueryResultDto()
        {
        }
    }
}
