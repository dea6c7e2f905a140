/*
 * Collects the fixed names the explorer player looks things up by (lesson file extension, layers,
 * tags and scenes), plus the playback speed choices.
 */
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    public static class ExplorerPlayerConstants
    {
        /// <summary>
        /// Held without a leading dot.
        /// </summary>
        public const string LessonExtension = "exl";

		public static class LayerConstants
		{
			public const string HighlighterLayer = "Highlighter";
			public const string VisibleUnlitLayer = "VisibleUnlit";
			public const string VisibleLitLayer = "VisibleLit";
			public const string HiddenLayer = "Hidden";
		}

		public static class TagConstants
		{
			/// <summary>
			/// RaycastToFloor in the group teleport tool accepts a hit only on objects that carry
			/// this tag.
			/// </summary>
			public const string TeleportTag = "VrTeleport";
			public const string Untagged = "Untagged";
		}

		public static class SceneNames
		{
			public const string ExplorerPlayerEntryPoint = "ExplorerPlayerEntryPoint";
			public const string ExplorerPlayerFrontend = "ExplorerPlayerFrontend";
			public const string ExplorerPlayer = "ExplorerPlayer";
		}

		/// <summary>
		/// Ordered from slowest to fastest; each entry pairs a display label with its multiplier,
		/// and the static list itself is mutable.
		/// </summary>
		public static List<KeyValuePair<string, float>> AnimationSpeeds = new List<KeyValuePair<string, float>>()
		{
			new KeyValuePair<string, float>("0.05x", 0.05f),
			new KeyValuePair<string, float>("0.1x", 0.1f),
			new KeyValuePair<string, float>("0.25x", 0.25f),
			new KeyValuePair<string, float>("0.5x", 0.5f),
			new KeyValuePair<string, float>("0.75x", 0.75f),
			new KeyValuePair<string, float>("1x", 1f),
			new KeyValuePair<string, float>("1.5x", 1.5f),
			new KeyValuePair<string, float>("2x", 2f),
			new KeyValuePair<string, float>("4x", 4f),
			new KeyValuePair<string, float>("8x", 8f),
		};
	}
}
