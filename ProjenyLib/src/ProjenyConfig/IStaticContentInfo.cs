/*
 * One static content copy: source, destination and whether it is a folder.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface IStaticContentInfo
	{
		bool Folder { get; }
		string Source { get; }
		string Dest { get; }
	}
}
