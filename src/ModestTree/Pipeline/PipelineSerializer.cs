/*
 * Base for processors that move a single TValue between a file and an in-memory value. When the
 * current step's output binding is a value, it reads the input content with Open. When it is a
 * path, it writes the input value with Save. The builder is held only for the length of
 * ProcessSelf, so Builder and Binding are only meaningful while Open or Save is running.
 */
using System;
using ModestTree;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public abstract class PipelineSerializer<TValue>
        : IPipelineProcessor
    {
        PipelineProcessBuilder _builder;

        public PipelineProcessBuilder Builder
        {
            get { return _builder; }
        }

        /// <summary>
        /// Reads the builder's active declaration and throws once ProcessSelf has cleared the
        /// builder.
        /// </summary>
        public BindingDeclaration Binding
        {
            get { return _builder.ActiveDeclaration; }
        }

        protected abstract Task<TValue> Open(PipelineLog log, CancellationToken cancel, ContentProvider content);
        protected abstract Task<ContentProvider> Save(PipelineLog log, CancellationToken cancel, TValue value);

        public async Task ProcessSelf(PipelineLog log, CancellationToken cancel, PipelineProcessBuilder builder)
        {
            _builder = builder;

            try
            {
                // Reading direction: the input content is opened into a value.
                if (builder.OutputBinding.IsValue)
                {
                    _builder = builder;

                    var portFile = builder.InputContent;
                    var portFileSource = portFile.FileSystem.Source;

                    // Inputs from generated file systems are not recorded as unprocessed
                    // dependencies; other sources are.
                    if (portFileSource != ProjectProviderSource.Generated)
                    {
                        builder.CreateUnprocessedDependency(portFile);
                    }

                    _builder.OutputValue = await Open(log, cancel, portFile);
                }
                else if (builder.OutputBinding.IsPath)
                {
                    // A cast that throws InvalidCastException if the previous step's value is not
                    // a TValue.
                    TValue value = (TValue)builder.InputValue;

                    _builder = builder;
                    _builder.OutputContent = await Save(log, cancel, value);
                }
                else
                {
                    // A step whose output is neither a value nor a path is rejected.
                    throw new NotSupportedException();
                }
            }
            finally
            {
                _builder = null;
            }
        }
    }
}
