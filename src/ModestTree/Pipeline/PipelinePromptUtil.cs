/*
 * Declares the abstract surface through which a host shows text prompts, message boxes and file or
 * folder pickers, each answering through a Task. External pickers start from a plain directory
 * path, project pickers from a MetaNode; all pickers take a PipelineLog and a CancellationToken
 * and return ContentProvider results. A PipelineFacade must be supplied through
 * InitializePipelineFacade before Client or Tree is read, since both read through it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public abstract class PipelinePromptUtil
    {
        /// <summary>
        /// None is the first member and therefore the default value of Responses.
        /// </summary>
        public enum Responses
        {
            None,
            Ok,
            Cancel,
            Yes,
            No
        }

        public enum Dialogs
        {
            Ok,
            YesNo,
            YesNoCancel,
            RetryCancel,
            RetryIgnoreCancel
        }

        /// <summary>
        /// Pairs one enum choice with the text displayed for it; the generic MessageBox overload
        /// takes any number of these.
        /// </summary>
        public struct DialogBoxResponse<T>
        {
            public T Key;
            public string DisplayText;
        }

        /// <summary>
        /// Set only by InitializePipelineFacade and null until then, so Facade returns null before
        /// that call.
        /// </summary>
        private PipelineFacade _pipeline;

        public abstract Task<string> InputPrompt(
            string title, string message, string defaultValue, bool allowCancel = true);
        public abstract Task<Responses> MessageBox(string title, string message, Dialogs dialogType);
        /// <summary>
        /// The nullable result leaves implementations a way to report that none of the given
        /// choices was made.
        /// </summary>
        public abstract Task<T?> MessageBox<T>(string title, string message, params DialogBoxResponse<T>[] responses)
            where T : struct, Enum;
        public abstract Task<ContentProvider> OpenExternalDirectory(PipelineLog log, CancellationToken cancelToken, string title, string initialDir);
        public abstract Task<ContentProvider> OpenExternalFile(PipelineLog log, CancellationToken cancelToken, string title, string initialDir, string[] extensions);
        public abstract Task<ContentProvider[]> OpenExternalFileMulti(PipelineLog log, CancellationToken cancelToken, string title, string initialDir, string[] extensions);
        public abstract Task<ContentProvider> SaveExternalDirectory(PipelineLog log, CancellationToken cancelToken, string title, string initialDir, string defaultName);
        public abstract Task<ContentProvider> SaveExternalFile(PipelineLog log, CancellationToken cancelToken, string title, string initialDir, string defaultName, string[] extensions);
        public abstract Task<ContentProvider> OpenProjectDirectory(PipelineLog log, CancellationToken cancelToken, string title, MetaNode initialDir = null);
        public abstract Task<ContentProvider> OpenProjectFile(PipelineLog log, CancellationToken cancelToken, string title, MetaNode initialDir, string[] extensions);
        public abstract Task<ContentProvider[]> OpenProjectFileMulti(PipelineLog log, CancellationToken cancelToken, string title, MetaNode initialDir, string[] extensions);
        public abstract Task<ContentProvider> SaveProjectDirectory(PipelineLog log, CancellationToken cancelToken, string title, MetaNode initialDir, string defaultName);
        public abstract Task<ContentProvider> SaveProjectFile(PipelineLog log, CancellationToken cancelToken, string title, MetaNode initialDir, string defaultName, string[] extensions);

        public void InitializePipelineFacade(PipelineFacade pipeline)
        {
            _pipeline = pipeline;
        }

        public PipelineFacade Facade
        {
            get { return _pipeline; }
        }

        public IPipelineClient Client
        {
            get { return _pipeline.Client; }
        }

        public MetaTree Tree
        {
            get { return _pipeline.MetaTree; }
        }

        /// <summary>
        /// Implementations receive the task to wait on and the message describing the wait; callers
        /// await the returned Task.
        /// </summary>
        public abstract Task WrapBlockingTask(Task internalTask, string blockingMessage);
    }
}
