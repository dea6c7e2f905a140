using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Imports files, or a folder, from outside the project into the target folder: the binding
    /// tag "AddDirectory" asks for a folder, any other for files. Each is copied in under its own
    /// name with new asset keys; a name that is taken is skipped with an error.
    /// </summary>
    public class AddExternalCommand : PipelineCommand
    {
        [Inject]
        public PipelinePromptUtil PromptsUtil;

        [Inject]
        public ContentUtil ContentUtil;

        bool IsDirectoryImport => Builder.Binding.BindingTag == "AddDirectory";

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(Builder.TargetNodes.Length == 1 &&
                Builder.TargetNodes[0].BindingKey.IsDirectory &&
                !Builder.TargetNodes[0].Content.IsReadOnly);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            ContentProvider[] sources;

            if (IsDirectoryImport)
            {
                var directory = await PromptsUtil.OpenExternalDirectory(log, cancel, "Import Folder", null);
                sources = directory == null ? new ContentProvider[0] : new[] { directory };
            }
            else
            {
                sources = await PromptsUtil.OpenExternalFileMulti(log, cancel, "Import Files", null, null) ?? new ContentProvider[0];
            }

            var target = Builder.TargetNodes[0].Content;

            foreach (var source in sources)
            {
                var name = Path.GetFileName(source.LocalPath.TrimEnd('/', '\\'));
                var dest = target.OpenChildPath(name, source.IsDirectory);

                if (dest.Exists)
                {
                    log.Error("'{0}' already exists in '{1}'", name, target.LocalPath);
                    continue;
                }

                await ContentUtil.Copy(log, cancel, source, dest, true);
            }

            await Builder.Client.UpdateFileSystems(log, cancel, false);
            return null;
        }
    }
}
