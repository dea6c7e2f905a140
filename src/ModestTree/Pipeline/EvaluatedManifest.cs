/*
 * A file manifest that also holds a production. CloseValue stores the production and then closes
 * the base manifest, so Production stays null until that call.
 */
using System.Security.Cryptography;

using ModestTree;

namespace ModestTree.Pipeline
{
	public class EvaluatedManifest : Mellevo.FileManifest
	{
		ProductionInfo _production;

		public EvaluatedManifest(System.Collections.Generic.List<Mellevo.FileManifestSource> sources, System.Collections.Generic.List<Mellevo.FileManifestEntry> files)
			: base(sources, files, Mellevo.EntryKey.Empty, false)
		{
		}

		public ProductionInfo Production 
		{
			get 
			{
				return  _production;
			}
		}

		public void CloseValue(ProductionInfo value, Mellevo.EntryKey entrypoint, bool containsErrors)
		{
			Assert.That(!_isClosed, "this FileManifest has already been closed");
			Assert.That(value != null, "invalid production");
			// The production is stored before Close runs, so it is already set by the time the
			// manifest is closed.
			_production = value;
			Close(entrypoint, containsErrors);
		}
	}
}
