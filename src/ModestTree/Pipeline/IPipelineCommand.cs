/*
 * Declares a command with a boolean validation step and an execution step that returns an untyped
 * object, both given the same builder.
 */
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline {
    public interface IPipelineCommand {
        Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel,
            PipelineCommandBuilder builder);
        Task<object> CommandExecute(PipelineLog log, CancellationToken cancel,
            PipelineCommandBuilder builder);
    }
}
