/*
 * Wraps UndoManager so commands can be started from a format string and its arguments.
 * CreateContext formats the text first and hands it to an optional context provider, which decides
 * how the context is built. When no provider is available, it builds a plain UndoContext itself.
 * TryStart, Start and StartSilent pass straight through to the manager.
 */
using System;
using Zenject;
using ModestTree;

namespace ModestTree.Util
{
    public class UndoWrapper
    {
        readonly UndoManager _undoManager;
        readonly LazyInject<IUndoContextProvider> _contextProvider;

        public UndoWrapper(
            UndoManager undoManager,
            [InjectOptional] LazyInject<IUndoContextProvider> contextProvider)
        {
            _undoManager = undoManager;
            _contextProvider = contextProvider;
        }

        public bool IsCommandStarted
        {
            get { return _undoManager.IsCommandStarted; }
        }

        public IDisposable StartSilent()
        {
            return _undoManager.StartSilent();
        }

        public IUndoCommand TryStart(string description, params object[] formatArgs)
        {
            return _undoManager.TryStart(CreateContext(description, formatArgs));
        }

        public IUndoCommand Start(string description, params object[] formatArgs)
        {
            return _undoManager.Start(CreateContext(description, formatArgs));
        }

        public UndoContext CreateContext(string description, params object[] formatArgs)
        {
            // Formatting happens first, so the provider receives the finished description.
            var compiled = description.Fmt(formatArgs);

            // When a provider is present it must return a context; null fails the assertion below.
            if (_contextProvider.Value != null)
            {
                var context = _contextProvider.Value.CreateContext(compiled);
                Assert.IsNotNull(context);
                return context;
            }

            return new UndoContext("{0}", compiled);
        }
    }
}
