/*
 * Drives a single pipeline command. The nested Factory makes either a top-level builder with
 * fresh, empty tracking collections or a child builder that reuses its parent's. A binding is set
 * once with SetBindingDeclaration before ValidateCommand or RunCommand is called. Each of those
 * sets _activeDeclaration only for the duration of the handler call. Cancellation is rethrown,
 * while any other exception is logged and turned into false or null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

using Zenject;

namespace ModestTree.Pipeline
{
	public class PipelineCommandBuilder : PipelineBuilder
	{
		/// <summary>
		/// Target nodes after the first; targets [A, B, C] give parameters [B, C].
		/// </summary>
		MetaNode[] _parameterNodes;
		BindingDeclaration _commandDeclaration;
		IPipelineCommand _command;

		public class Factory : PlaceholderFactory<FactoryParameters, PipelineCommandBuilder>
		{
			/// <summary>
			/// Top-level builder: the first node becomes the production node, and working
			/// directory, production key, language and display name are left unset.
			/// </summary>
			public PipelineCommandBuilder Create(MetaNode[] metaNodes, PipelinePlatforms platforms)
			{
				var parameters = new PipelineBuilder.FactoryParameters()
				{
					ProductionNode =
						metaNodes == null ? null : metaNodes.FirstOrDefault(),

					TargetNodes = metaNodes,
					Platforms = platforms,

					Dependencies =
						new List<DependencyInfo>(),

					References =
						new List<DependencyInfo>(),

					GeneratedKeys =
						new HashSet<Guid>(),

					OutputKeys =
						new HashSet<Guid>(),

					PathsTable =
						new SortedList<Guid, string>()
				};

				return Create(parameters);
			}

			/// <summary>
			/// Child builder: the collections are the parent's own instances, so dependencies,
			/// references, keys and paths this builder records appear in the parent. The production
			/// node comes from the parent rather than from metaNodes.
			/// </summary>
			public PipelineCommandBuilder Create(
				MetaNode[] metaNodes, PipelineBuilder parentBuilder)
			{
				var parameters = new PipelineBuilder.FactoryParameters()
				{
					ProductionNode = parentBuilder.ProductionNode,
					TargetNodes = metaNodes,
					Platforms = parentBuilder.Platforms,
					WorkingDirectory = parentBuilder.WorkingDirectory,
					ProductionKey = parentBuilder.ProductionKey,
					Dependencies = parentBuilder.Dependencies,
					References = parentBuilder.References,
					GeneratedKeys = parentBuilder.GeneratedKeys,
					OutputKeys = parentBuilder.OutputKeys,
					PathsTable = parentBuilder.PathsTable,
					Language = parentBuilder.Language,
					DisplayName = parentBuilder.DisplayName
				};

				return Create(parameters);
			}
		}

		public PipelineCommandBuilder(
			PipelineFacadeSettings facadeSettings,
			MetaTree metaTree,
			MetaRegistry metaRegistry,

			MetaUtil metaUtil,
			ContentUtil contentUtil,
			PipelinePromptUtil promptUtil,

			IPipelineClient pipelineClient,
			IProjectProvider projectProvider,
			ProductionCache productionCache,

			ProductionResolver.Factory resolverFactory,
			PipelineImportBuilder.Factory importFactory,
			PipelineProcessBuilder.Factory processFactory,
			PipelineCommandBuilder.Factory commandFactory,

			FactoryParameters factoryParameters) : base(
				facadeSettings,
				metaTree,
				metaRegistry,

				metaUtil,
				contentUtil,
				promptUtil,
				
				pipelineClient,
				projectProvider,
				productionCache,

				resolverFactory,
				importFactory,
				processFactory,
				commandFactory,

				factoryParameters)
		{
			// An array with one node or none gives an empty parameter array.
			_parameterNodes =
				factoryParameters.TargetNodes
					.Skip(1)
					.ToArray();
		}

		public MetaNode[] TargetNodes => _factoryParameters.TargetNodes;
		public MetaNode[] ParameterNodes => _parameterNodes;
		public BindingDeclaration Binding => _commandDeclaration;

		/// <summary>
		/// The asserts permit one binding per builder; the handler is created from the registry for
		/// the given declaration.
		/// </summary>
		public void SetBindingDeclaration(BindingDeclaration declaration)
		{
			Assert.That(_commandDeclaration == null, "an active command is already set");
			Assert.That(_command == null, "an active command is already set");

			_commandDeclaration = declaration;
			_command = Registry.CreateHandler<IPipelineCommand>(_commandDeclaration);
		}

		/// <summary>
		/// Same single-binding rule, but the caller supplies the handler instead of the registry.
		/// </summary>
		public void SetBindingDeclaration(BindingDeclaration declaration, IPipelineCommand handler)
		{
			Assert.That(_commandDeclaration == null, "an active command is already set");
			Assert.That(_command == null, "an active command is already set");

			_commandDeclaration = declaration;
			_command = handler;
		}

		public async Task<bool> ValidateCommand(
			PipelineLog log, CancellationToken cancel)
		{
			Assert.That(_activeDeclaration == null, "an active declaration is already running");
			try
			{
				// The optional delay honours cancel, and its cancellation exception reaches the
				// cancellation branch below.
				if (_facadeSettings.DebugToolchainDelay != null)
				{
					log.Info("waiting for the debug toolchain delay");

					await Task.Delay(
						_facadeSettings.DebugToolchainDelay.Value, cancel);
				}

				// Set only around the handler call and reset in finally, so the assert at the
				// start of the next ValidateCommand or RunCommand passes.
				_activeDeclaration = _commandDeclaration;

				return await _command.CommandValidate(
					log, cancel, this);
			}
			catch (OperationCanceledException e)
			{
				Log.ErrorException(e);

				log.Error("task cancelled by user");
				// Rethrown so the caller stops, rather than treating cancellation as a failed
				// validation.
				throw;
			}
			catch (PipelineException e)
			{
				// Errors raised as PipelineException are reported against their asset key and
				// count as failed validation.
				log.ErrorRef(e.AssetKey, e.Message);
				return false;
			}
			catch (Exception e)
			{
				Log.ErrorException(e);

				// Other exceptions are summarised by type name, e.g. "NullReferenceException while
				// running command", after the full exception goes to Log.
				var message =
					"{0} while running command".Fmt(
						e.GetType().Name);

				log.Error(message);
				return false;
			}
			finally
			{
				_activeDeclaration = null;
			}
		}

		public async Task<object> RunCommand(PipelineLog log, CancellationToken cancel)
		{
			Assert.That(_activeDeclaration == null, "an active declaration is already running");

			// Everything the handler logs is nested under this scope, which is disposed when the
			// method returns or throws.
			using (var activeLog = log.OpenInfo(
				"executing '{0}' command", _commandDeclaration.DisplayName))
			{
				try
				{
					if (_facadeSettings.DebugToolchainDelay != null)
					{
						activeLog.Info("waiting for the debug toolchain delay");

						await Task.Delay(
							_facadeSettings.DebugToolchainDelay.Value, cancel);
					}
					
					_activeDeclaration = _commandDeclaration;

					object result = await _command.CommandExecute(
						activeLog, cancel, this);

					// A null result is not logged; callers get null both for no result and for a
					// caught failure.
					if (result != null)
					{
						activeLog.Info("{0}: {1}",
							_commandDeclaration.LookupName, result);
					}

					return result;
				}
				catch (OperationCanceledException)
				{
					activeLog.Error("task cancelled by user");
					throw;
				}
				catch (PipelineException e)
				{
					activeLog.ErrorRef(e.AssetKey, e.Message);
					return null;
				}
				catch (Exception e)
				{
					// Unlike validation, only the exception text is written to Log here.
					Log.Error(e.ToString());

					var message =
						"{0} while running command".Fmt(
							e.GetType().Name);

					activeLog.Error(message);
					return null;
				}
				finally
				{
					_activeDeclaration = null;
				}
			}
		}
	}
}
