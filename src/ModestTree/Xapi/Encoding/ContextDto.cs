/*
 * Maps a statement's context to JSON. ContextDto reuses ActorDto for the instructor and team,
 * StatementRefDto for the referenced statement, and ContextActivitiesDto for four lists of related
 * ActivityDto objects. Each property is skipped when null and stays null when absent from the
 * input.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
	[Serializable]
	public class ContextDto
	{
		/// <summary>
		/// Held as a plain string, so its format is not parsed or checked when read.
		/// </summary>
		[JsonProperty("registration", NullValueHandling = NullValueHandling.Ignore)]
		public string Registration
		{
			get;
			set;
		}

		[JsonProperty("instructor", NullValueHandling = NullValueHandling.Ignore)]
		public ActorDto Instructor
		{
			get;
			set;
		}

		/// <summary>
		/// Typed like any actor; whether it is a group shows only through its objectType and member
		/// data.
		/// </summary>
		[JsonProperty("team", NullValueHandling = NullValueHandling.Ignore)]
		public ActorDto Team
		{
			get;
			set;
		}

		[JsonProperty("contextActivities", NullValueHandling = NullValueHandling.Ignore)]
		public ContextActivitiesDto ContextActivities
		{
			get;
			set;
		}

		[JsonProperty("revision", NullValueHandling = NullValueHandling.Ignore)]
		public string Revision
		{
			get;
			set;
		}

		[JsonProperty("platform", NullValueHandling = NullValueHandling.Ignore)]
		public string Platform
		{
			get;
			set;
		}

		[JsonProperty("language", NullValueHandling = NullValueHandling.Ignore)]
		public string Language
		{
			get;
			set;
		}

		[JsonProperty("statement", NullValueHandling = NullValueHandling.Ignore)]
		public StatementRefDto Statement
		{
			get;
			set;
		}

		[JsonProperty("extensions", NullValueHandling = NullValueHandling.Ignore)]
		public Dictionary<string, object> Extensions
		{
			get;
			set;
		}

		// Json ctor
		[JsonConstructor]
		public ContextDto() { }
	}

	[Serializable]
	public class ContextActivitiesDto
	{
		/// <summary>
		/// Each list keeps its activities in the order read, and an absent key leaves the list null
		/// rather than empty.
		/// </summary>
		[JsonProperty("parent", NullValueHandling = NullValueHandling.Ignore)]
		public List<ActivityDto> Parents
		{
			get;
			set;
		}

		[JsonProperty("grouping", NullValueHandling = NullValueHandling.Ignore)]
		public List<ActivityDto> Groupings
		{
			get;
			set;
		}

		[JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
		public List<ActivityDto> Categories
		{
			get;
			set;
		}

		[JsonProperty("other", NullValueHandling = NullValueHandling.Ignore)]
		public List<ActivityDto> Other
		{
			get;
			set;
		}

		[JsonConstructor]
		public ContextActivitiesDto() { }
	}
}
