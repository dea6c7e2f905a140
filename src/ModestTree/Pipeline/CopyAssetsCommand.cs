using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The first target is the destination directory; every other target is copied into it. A
    /// name that is taken in the destination gets a "Copy of" prefix until it is free.
    /// </summary>
    public class CopyAssetsCommand : PipelineCommand
    {
        [Inject]
        public ContentUtil ContentUtil;

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            var targets = Builder.TargetNodes;
            if (targets.Length < 2 || targets[0].Content.IsReadOnly || !targets[0].BindingKey.IsDirectory)
                return Task.FromResult(false);

            return Task.FromResult(true);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var targets = Builder.TargetNodes;
            for (int i = 1; i < targets.Length; i++)
            {
                var source = targets[i].Content;
                var destName = Path.GetFileName(source.LocalPath);
                var dest = targets[0].Content.OpenChildPath(destName);

                while (dest != null && dest.Exists)
                {
                    destName = "Copy of " + destName;
                    dest = targets[0].Content.OpenChildPath(destName);
                }

                dest = targets[0].Content.OpenChildPath(destName, source.IsDirectory);
                await ContentUtil.Copy(log, cancel, source, dest, true);
            }

            await Builder.Client.UpdateFileSystems(log, cancel, false);
            return null;
        }
    }
}
