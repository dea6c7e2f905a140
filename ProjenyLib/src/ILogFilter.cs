/*
 * Assigns a LogTypes value to a message; because the message is passed by ref, an implementation
 * can also replace the text.
 */
namespace ProjenyLib
{
	public interface ILogFilter
	{
		LogTypes ClassifyMessage(ref string message);
	}
}
