/*
 * Signal carrying a mute flag; true pauses the managed video players and false plays them.
 */
namespace ModestTree.Mellevo.Explorer
{
	public class MuteVideosSignal
	{
		public MuteVideosSignal(bool mute)
		{
			Mute = mute;
		}
		
		public bool Mute { get; private set; }
	}
}
