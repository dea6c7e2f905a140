/*
 * Adapts IPipelineCommand to a base class for concrete commands. Each interface call stores the
 * passed builder in a field before delegating to the protected overload, so subclasses can read
 * Builder while validating or executing.
 */
using System.Threading;
using System.Threading.Tasks;

using Zenject;

namespace ModestTree.Pipeline
{
	public abstract class PipelineCommand : IPipelineCommand
	{
		PipelineCommandBuilder _builder;

		public PipelineCommandBuilder Builder => _builder;

		Task<bool> IPipelineCommand.CommandValidate(
			PipelineLog log, CancellationToken cancel, PipelineCommandBuilder builder)
		{
			_builder = builder;
			return CommandValidate(log, cancel);
		}

		Task<object> IPipelineCommand.CommandExecute(
			PipelineLog log, CancellationToken cancel, PipelineCommandBuilder builder)
		{
			_builder = builder;
			return CommandExecute(log, cancel);
		}

		/// <summary>
		/// Default validation passes only when the builder has at least one target node; an empty
		/// array gives false.
		/// </summary>
		protected virtual Task<bool> CommandValidate(
			PipelineLog log, CancellationToken cancel)
		{
			// commands require at least 1 target node
			return Task.FromResult(_builder.TargetNodes.Length != 0);
		}

		protected abstract Task<object> CommandExecute(
			PipelineLog log, CancellationToken cancel);
	}
}
