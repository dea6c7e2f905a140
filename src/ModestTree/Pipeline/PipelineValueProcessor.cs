/*
 * Base for steps that turn one in-memory value into another. The explicit IPipelineProcessor entry
 * casts the builder's input value to TInput and records a dependency on the meta node. It then
 * stores the subclass's result as the builder's output value. Builder and MetaNode work only while
 * the subclass's ProcessSelf is running.
 */
using System;
using ModestTree;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Pipeline;

namespace ModestTree.Pipeline
{
    public abstract class PipelineValueProcessor<TInput, TOutput>
        : IPipelineProcessor
    {
        PipelineProcessBuilder _builder;
        CancellationToken _cancel;
        TInput _inputValue;

        public MetaNode MetaNode
        {
            get { return _builder.Node; }
        }

        public PipelineProcessBuilder Builder
        {
            get { return _builder; }
        }

        public TInput InputValue
        {
            get { return _inputValue; }
        }

        protected abstract Task<TOutput> ProcessSelf(PipelineLog log, CancellationToken cancel, TInput input);

        async Task IPipelineProcessor.ProcessSelf(
            PipelineLog log, CancellationToken cancel, PipelineProcessBuilder builder)
        {
            _builder = builder;
            _cancel = cancel;

            try
            {
                // The input value is cast before any other work, so a value of the wrong type
                // fails the step before a dependency is recorded.
                _inputValue = (TInput)builder.InputValue;

                // Nodes not attached to the meta tree get no dependency entry.
                if (MetaNode.IsAttachedToMetaTree)
                {
                    _builder.CreateDependency(MetaNode);
                }

                _builder.OutputValue = await ProcessSelf(log, cancel, _inputValue);
            }
            finally
            {
                // Only the builder is cleared here; _cancel and _inputValue keep their values
                // after the call.
                _builder = null;
            }
        }
    }
}
