/*
 * Message carrying one Confirm flag, fixed when the signal is constructed.
 */
namespace ModestTree.Mellevo.Explorer
{
	public class QuitSignal
	{
		public QuitSignal(bool confirm)
		{
			Confirm = confirm;
		}

		public bool Confirm { get; private set; }
	}
}
