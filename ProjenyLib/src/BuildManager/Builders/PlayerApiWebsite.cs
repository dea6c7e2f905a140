/*
 * Builds the player API documentation site. Build first confirms that mkdocs can be found, then
 * expands the PlayerApiDir variable to get the source folder. It then runs mkdocs build in that
 * folder and writes the site to the context's GenericBinDir. MkDocsConfig maps the mkdocs YAML
 * keys site_name, site_author, docs_dir and site_dir onto properties.
 */
using System.IO;
using YamlDotNet;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ProjenyLib.BuildManager.Builders
{
	class PlayerApiWebsite : IBuildHandler
	{
		public static string BuildId => "PlayerApiWebsite";

		public void Build(BuildContext context)
		{
			using (context.Log.Heading($"Building PlayerApisWebsite"))
			{
				string mkDocsExecutable = "mkdocs";

				// The where command exits non-zero when the name is not on PATH. Setting
				// throwOnError to false lets the check below raise its clearer ProjenyException
				// instead.
				int whereExitCode = context.Sys.ExecuteAndWait(
					$"where {mkDocsExecutable}",
					outputAll: false, throwOnError: false);
				if (whereExitCode != 0)
					throw new ProjenyException($"Unable to build player api document website. Cannot find " +
						$"{mkDocsExecutable}.\nPossible solution: Install {mkDocsExecutable} or add to PATH.");

				var sourceDir = context.Vars.Expand($"[PlayerApiDir]");

				// Runs in sourceDir so mkdocs finds mkdocs.yml there, left as it is; --site-dir
				// makes mkdocs write the site into the build output.
				context.Sys.ExecuteAndWait($"{mkDocsExecutable} build --site-dir \"{context.GenericBinDir}\"", sourceDir);
			}
		}

	}

	public class MkDocsConfig
	{
		[YamlMember(Alias = "site_name")]
		public string SiteName { get; set; }
		[YamlMember(Alias = "site_author")]
		public string SiteAuthor { get; set; }
		[YamlMember(Alias = "docs_dir")]
		public string DocsDir { get; set; }
		[YamlMember(Alias = "site_dir")]
		public string SiteDir { get; set; }
	}
}
