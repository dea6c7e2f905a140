/*
 * Per-lesson xAPI settings: the lesson id and activity id, the chosen LRS, an endpoint and basic
 * credentials. The class also holds activity type constants and a helper that builds a lesson
 * activity id from a lesson id. The serializer round-trips every field, with SelectedLrs stored as
 * a nullable struct.
 */
using ModestTree.Util;


namespace ModestTree.Mellevo.Explorer
{
	public class XapiLessonSettingsData
	{
		public const string LessonActivityType = "https://activities.example/activity/xplorer/lesson";
		public const string MultiplayerActivityType = "https://activities.example/activity/xplorer/room";
		public const string PortalProjectActivityType = "https://activities.example/activity/portal/project";

		/// <summary>
		/// Portal and Custom share the values 1 and 2 with ModestTree and ExternalBasic. They
		/// compare equal, are stored identically, and cannot appear as separate cases in the same
		/// switch.
		/// </summary>
		public enum LrsConfig
		{
			None = 0,
			ModestTree = 1,
			ExternalBasic = 2,

			// The same choices under the names the newer xAPI manager uses
			Portal = ModestTree,
			Custom = ExternalBasic,
		}

		public static class Defaults
		{
			public static LrsConfig SelectedLrs = LrsConfig.None;
			/// <summary>
			/// Inserts lessonId into a fixed template. A null lessonId becomes an empty segment,
			/// because string.Format formats null as empty.
			/// </summary>
			public static string GetLessonActivityId(string lessonId)
			{
				return string.Format("https://activities.example/activity/xplorer/lesson/{0}", lessonId);
			}
		}

		public string LessonId;
		public string LessonActivityId;

		/// <summary>
		/// Null means no LRS has been chosen, which is kept distinct from LrsConfig.None.
		/// </summary>
		public LrsConfig? SelectedLrs;
		public string Endpoint;
		public string BasicKey;
		public string BasicSecret;

		public class Serializer : SerializerSimple<XapiLessonSettingsData>
		{
			public override void SerializeConstructor(XapiLessonSettingsData xapiSettingsData, ISerializationWriter writer)
			{
				writer.Write("LessonId", xapiSettingsData.LessonId);
				writer.Write("LessonActivityId", xapiSettingsData.LessonActivityId);
				writer.WriteStructNullable("SelectedLrs", xapiSettingsData.SelectedLrs);
				writer.Write("Endpoint", xapiSettingsData.Endpoint);
				writer.Write("BasicKey", xapiSettingsData.BasicKey);
				writer.Write("BasicSecret", xapiSettingsData.BasicSecret);
			}

			public override XapiLessonSettingsData DeserializeConstructor(int version, ISerializationReader reader)
			{
				return new XapiLessonSettingsData()
				{
					LessonId = reader.Read<string>("LessonId"),
					LessonActivityId = reader.Read<string>("LessonActivityId"),

					SelectedLrs = reader.ReadStructNullable<LrsConfig>("SelectedLrs"),
					Endpoint = reader.Read<string>("Endpoint"),
					BasicKey = reader.Read<string>("BasicKey"),
					BasicSecret = reader.Read<string>("BasicSecret")
				};
			}
		}
	}
}
