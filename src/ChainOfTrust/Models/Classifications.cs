/*
 * Lists the kinds of entry a trust chain item can be.
 */
namespace ChainOfTrust.Models
{
	public enum Classifications
	{
		Init,
		Open,
		Grant,
		Return,
		Close,
		Reserve,
		Receive,
		Release
	}
}
