/*
 * Runs one processing step against a PipelineProcessBuilder that it holds only for the length of
 * the public ProcessSelf call. That call stores the builder and, unless TrackDependency is false,
 * records a dependency on MetaNode. It then awaits the subclass's ProcessSelf overload and stores
 * its content as the builder's OutputContent. The field is cleared in finally, so the properties
 * below work only inside that call.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
	public abstract class PipelineCallProcessor : IPipelineProcessor
	{
		PipelineProcessBuilder _builder;

		/// <summary>
		/// Falls back to the builder's production node when the builder has no node of its own.
		/// </summary>
		public MetaNode MetaNode => _builder.Node ?? _builder.ProductionNode;
		public PipelineProcessBuilder Builder => _builder;
		public BindingDeclaration Binding => _builder.ActiveDeclaration;

		public ContentProvider Input => _builder.InputContent;

		public string InputFileName =>
			Path.GetFileName(Input.LocalPath);

		public string InputBaseName =>
			Path.GetFileNameWithoutExtension(Input.LocalPath);

		public string InputExtension =>
			Path.GetExtension(Input.LocalPath);

		public string OutputExtension =>
			Binding.OutBinding.Text;

		protected virtual bool TrackDependency => true;

		public async Task ProcessSelf(
			PipelineLog log, CancellationToken cancel,
			PipelineProcessBuilder builder)
		{
			try
			{
				_builder = builder;

				if (TrackDependency)
					_builder.CreateDependency(MetaNode);
				
				_builder.OutputContent =
					await ProcessSelf(log, cancel);
			}
			finally
			{
				_builder = null;
			}
		}

		protected abstract Task<ContentProvider> ProcessSelf(
			PipelineLog log, CancellationToken cancel);
	}
}
