/*
 * Extension overloads on ICommonPopupHandler that fill in CancellationToken.None, so callers who
 * never cancel can leave out the token. Each overload forwards directly to the matching handler
 * method. Two enum helpers turn the integer index returned by GetChoiceAsync into a value of an
 * enum type, and both rely on the enum's values lining up with button positions. An empty signal
 * class sits alongside them.
 */
using Zenject;
using ModestTree.Util;
using System.Threading.Tasks;
using System.Threading;

namespace ModestTree.Common
{
    /// <summary>
    /// Has no members, so only its type carries meaning when it is sent or subscribed to.
    /// </summary>
    public class ApplicationWantsToQuitSignal
    {
    }

    public static class ICommonPopupHandlerExtensions
    {
        public static void DisplayMessage(this ICommonPopupHandler handler, string title, string message)
        {
            handler.DisplayMessage(title, message, CancellationToken.None);
        }

        public static void DisplayMessage(this ICommonPopupHandler handler, string title, string message, string okText)
        {
            handler.DisplayMessage(title, message, okText, CancellationToken.None);
        }

        public static Task DisplayMessageAsync(this ICommonPopupHandler handler, string title, string message)
        {
            return handler.DisplayMessageAsync(title, message, CancellationToken.None);
        }

        public static Task DisplayMessageAsync(this ICommonPopupHandler handler, string title, string message, string okText)
        {
            return handler.DisplayMessageAsync(title, message, okText, CancellationToken.None);
        }

        /// <summary>
        /// Choices are shown in array order, and the returned int is the index of the picked entry;
        /// the enum helpers below depend on this.
        /// </summary>
        public static Task<int> GetChoiceAsync(this ICommonPopupHandler handler, string title, string message, params string[] choices)
        {
            return handler.GetChoiceAsync(title, message, CancellationToken.None, choices);
        }

        /// <summary>
        /// To use GetChoiceEnumAsync, your enum must be backed by continuous int values starting at 0
        /// For example:
        /// enum Choice
        /// {
        ///     ChoiceA = 0,  // By default, first enum value will be 0
        ///     ChoiceB = 1,
        ///     ChoiceC = 2,
        /// }
        /// </summary>
        public static async Task<T> GetChoiceEnumAsync<T>(
            this ICommonPopupHandler handler, string title, string message, params string[] choices) where T : System.Enum
        {
            // The index maps to an enum value by number, not by name: with choices "A" and "B" and
            // an enum whose values are 0 and 1, picking "B" returns 1, which converts to the
            // member with value 1.
            var choice = await handler.GetChoiceAsync(title, message, CancellationToken.None, choices);
            // An index with no matching enum value, such as 3 for an enum with values 0 to 2,
            // fails this assertion before the cast.
            Assert.That(System.Enum.IsDefined(typeof(T), choice),
                "GetChoiceAsync requires enum to be backed by continuous ints starting at 0");
            return (T)System.Enum.ToObject(typeof(T), choice);
        }

        /// <summary>
        /// To use GetChoiceEnumAsync, your enum must be backed by continuous int values starting at 0
        /// For example:
        /// enum Choice
        /// {
        ///     ChoiceA = 0,  // By default, first enum value will be 0
        ///     ChoiceB = 1,
        ///     ChoiceC = 2,
        /// }
        /// </summary>
        public static async Task<T> GetChoiceEnumAsync<T>(
            this ICommonPopupHandler handler, string title, string message, T defaultOnCancel) where T : System.Enum
        {
            // The enum's member names, in declaration order, become the button labels, so the enum
            // must number its members from 0 in that same order for the returned index to match.
            var values = System.Enum.GetNames(typeof(T));
            var choice = await handler.GetChoiceAsync(title, message, CancellationToken.None, values);
            // A result of values.Length + 1 is treated as cancel: with three names (indices 0 to
            // 2), a result of 4 returns defaultOnCancel and skips the enum check.
            if(choice == values.Length + 1)
            {
                return defaultOnCancel;
            }
            Assert.That(System.Enum.IsDefined(typeof(T), choice),
                "GetChoiceAsync requires enum to be backed by continuous ints starting at 0");
            return (T)System.Enum.ToObject(typeof(T), choice);
        }

        /// <summary>
        /// Unlike the params overloads, these take explicit confirm and cancel indices along with
        /// two or three fixed labels.
        /// </summary>
        public static Task<int> GetChoiceAsync(this ICommonPopupHandler handler, string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1)
        {
            return handler.GetChoiceAsync(title, placeholderText, confirmChoice, cancelChoice, choice0, choice1, CancellationToken.None);
        }

        public static Task<int> GetChoiceAsync(this ICommonPopupHandler handler, string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1, string choice2)
        {
            return handler.GetChoiceAsync(title, placeholderText, confirmChoice, cancelChoice, choice0, choice1, choice2, CancellationToken.None);
        }

        /// <summary>
        /// Returns the handler's task unchanged, so what it yields on cancel depends on the
        /// handler.
        /// </summary>
        public static Task<string> PromptForInputAsync(this ICommonPopupHandler handler, string title, string placeholderText, string okButtonText, string cancelButtonText)
        {
            return handler.PromptForInputAsync(title, placeholderText, okButtonText, cancelButtonText, CancellationToken.None);
        }
    }
}
