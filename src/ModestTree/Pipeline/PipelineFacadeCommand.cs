/*
 * Wraps a command builder so that validating or running its command goes through the pipeline
 * facade's Enqueue call instead of running at once, while Binding exposes the builder's
 * declaration. Each call passes the same log and cancellation token both to Enqueue and to the
 * deferred builder call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public sealed class PipelineFacadeCommand
    {
        private readonly PipelineFacade _pipeline;
        private readonly PipelineCommandBuilder _command;

        public BindingDeclaration Binding => _command.Binding;
            
        public PipelineFacadeCommand(PipelineFacade pipeline, PipelineCommandBuilder command)
        {
            _pipeline = pipeline;
            _command = command;
        }

        public Task<bool> ValidateCommand(PipelineLog log, CancellationToken cancel)
        {
            return _pipeline.Enqueue(log, cancel, () => _command.ValidateCommand(log, cancel));
        }

        public Task<object> RunCommand(PipelineLog log, CancellationToken cancel)
        {
            return _pipeline.Enqueue(log, cancel, () => _command.RunCommand(log, cancel));
        }
    }
}
