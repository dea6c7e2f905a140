/*
 * Carries a toast's title, text, type and optional duration as read-only values set once in the
 * constructor, and offers one shared Clear instance.
 */
using ModestTree.DorriZa;

namespace ModestTree.Frontend {
	public class FrontendToastMessageSignal {
		public string Title { get; }
		public string Message { get; }
		public ToastHandler.Types Type { get; }
		/// <summary>
		/// Null when the caller passes no duration.
		/// </summary>
		public float? Duration { get; }

		public FrontendToastMessageSignal(string title, string message, ToastHandler.Types type, float? duration = null) {
			this.Title = title;
			this.Message = message;
			this.Type = type;
			this.Duration = duration;
		}

		public static readonly FrontendToastMessageSignal Clear = new FrontendToastMessageSignal(null, null, ToastHandler.Types.Error, null);
	}
}
