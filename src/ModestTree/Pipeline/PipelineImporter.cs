/*
 * Base class for importers. A builder calls the public ScanSelf or ImportSelf with itself. These
 * overloads store the builder and forward to the abstract versions. The properties then read the
 * builder's node, active declaration and input content, so they only work after one of those
 * calls.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public abstract class PipelineImporter : IPipelineImporter
    {
        PipelineImportBuilder _builder;

        public MetaNode MetaNode { get { return _builder.Node; } }
        public IPipelineClient Client { get { return _builder.Client; } }
        public PipelineImportBuilder Builder { get { return _builder; } }

        public BindingDeclaration Binding { get { return _builder.ActiveDeclaration; } }
        public ContentProvider Input { get { return _builder.InputContent; } }
        /// <summary>
        /// The name parts come from the local path of the input content.
        /// </summary>
        public string InputFileName { get { return Path.GetFileName(Input.LocalPath); } }
        public string InputBaseName { get { return Path.GetFileNameWithoutExtension(Input.LocalPath); } }
        public string InputExtension { get { return Path.GetExtension(Input.LocalPath); } }

        protected abstract Task ScanSelf(PipelineLog log, CancellationToken cancel);
        protected abstract Task ImportSelf(PipelineLog log, CancellationToken cancel);

        public Task ScanSelf(
            PipelineLog log,
            CancellationToken cancel,
            PipelineImportBuilder builder)
        {
            _builder = builder;
            return ScanSelf(log, cancel);
        }

        public Task ImportSelf(
            PipelineLog log,
            CancellationToken cancel,
            PipelineImportBuilder builder)
        {
            _builder = builder;
            return ImportSelf(log, cancel);
        }
    }
}
