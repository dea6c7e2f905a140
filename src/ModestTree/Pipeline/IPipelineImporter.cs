/*
 * Declares an importer with separate scan and import steps, both receiving a
 * PipelineImportBuilder, a log and a cancellation token.
 */
using System.Threading.Tasks;
using System.Threading;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline {
    public interface IPipelineImporter {
        Task ScanSelf(PipelineLog log, CancellationToken cancel, PipelineImportBuilder builder);
        Task ImportSelf(PipelineLog log, CancellationToken cancel, PipelineImportBuilder builder);
    }
}
