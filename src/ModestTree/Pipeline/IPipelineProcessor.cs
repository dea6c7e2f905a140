/*
 * Declares a processor with one asynchronous step that receives a PipelineProcessBuilder, a log
 * and a cancellation token.
 */
using System.Threading.Tasks;
using System.Threading;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline {
    public interface IPipelineProcessor {
        Task ProcessSelf(PipelineLog log, CancellationToken cancel, 
            PipelineProcessBuilder builder);
    }
}
