/*
 * Copies the input content unchanged into a temp write stream named after the builder's target
 * file, reporting progress through the log, and returns the content that stream writes as the
 * output.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Threading;
using ModestTree;
using System;

namespace ModestTree.Pipeline
{
    public class CopyProcessor : PipelineCallProcessor
    {
        protected override async Task<ContentProvider> ProcessSelf(PipelineLog log, CancellationToken cancel)
        {
            ContentProvider outputContent;

            using (var inputStream = await Input.GetFileReadStream(log, cancel))
            using (var outputStream = Builder.CreateTempWriteStream(Builder.TargetFileName, out outputContent))
            {
                await inputStream.CopyToAsync(outputStream, log.SetProgress, cancel);
            }

            return outputContent;
        }
    }
}
