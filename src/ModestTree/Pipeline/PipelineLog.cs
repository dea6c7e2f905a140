/*
 * Records a pipeline run as a tree of log entries. Each PipelineLog holds its contents, its start
 * and completion times, an optional progress position and length, and an ordered list of child
 * entries. A caller opens a child with OpenItem, writes to it, and must dispose it before
 * disposing the parent, because Dispose asserts that every child is already complete. Dispose
 * marks the entry complete, raises Completed and then drops all handlers; after that, mutating
 * calls fail their assertion and event subscriptions are silently ignored. The extension class
 * adds formatted shortcuts and replay of PipelineLogSet snapshots, and PipelineLogRoot adds
 * removal of finished top-level entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Enumerating a log yields only its direct children; SelfAndChildren walks the whole subtree.
    /// </summary>
    public class PipelineLog
        : IDisposable
        , IEnumerable<PipelineLog>
    {
        /// <summary>
        /// Leaves contents null and the start time at DateTime's default; OpenItem sets both fields
        /// directly on each child it creates.
        /// </summary>
        public PipelineLog() { }

        /// <summary>
        /// The start time is stamped in UTC here, and Dispose later sets CompleteTime from the same
        /// clock.
        /// </summary>
        public PipelineLog(PipelineLogContents contents)
        {
            _contents = contents;
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Once the log is complete, add and remove do nothing, so a late subscriber is never
        /// called and never kept.
        /// </summary>
        public event PipelineLogEventHandler ProgressChanged
        {
            add { if (!_isComplete) _progressChangedHandler += value; }
            remove { if (!_isComplete) _progressChangedHandler -= value; }
        }
        public event PipelineLogItemEventHandler ItemAdded
        {
            add { if (!_isComplete) _itemAddedHandler += value; }
            remove { if (!_isComplete) _itemAddedHandler -= value; }
        }
        public event PipelineLogEventHandler Completed
        {
            add { if (!_isComplete) _completedHandler += value; }
            remove { if (!_isComplete) _completedHandler -= value; }
        }
        public PipelineLogContents Contents { get { return _contents; } }
        public bool IsComplete { get { return _isComplete; } }

        /// <summary>
        /// Setting either half keeps the other as it is and goes through the same change check, so
        /// writing the current value raises no ProgressChanged.
        /// </summary>
        public double? ProgressPosition
        {
            get { return _progressPosition; }
            set { SetProgress(value, _progressLength); }
        }
        public double? ProgressLength
        {
            get { return _progressLength; }
            set { SetProgress(_progressPosition, value); }
        }
        public DateTime StartTime { get { return _startTime; } }
        public DateTime? CompleteTime { get { return _completeTime; } }

        /// <summary>
        /// The child list is created lazily, so zero is returned while no child has ever been
        /// added.
        /// </summary>
        public int ItemCount { get { return _items == null ? 0 : _items.Count; } }
        public PipelineLog GetItem(int index)
        {
            // Valid indices run from 0 to ItemCount - 1; on a log with no children, every index
            // fails the assertion.
            Assert.That(_items != null && index >= 0 && index < _items.Count, "index out of range");
            return _items[index];
        }

        /// <summary>
        /// Opens a child and completes it at once, so the returned entry is already complete and
        /// cannot take children or progress.
        /// </summary>
        public PipelineLog AddItem(PipelineLogContents contents)
        {
            var item = OpenItem(contents);
            item.Dispose();
            return item;
        }
        /// <summary>
        /// The new child is appended, and ItemAdded receives its index before the caller gets the
        /// child. For example, on a log with two children the handler sees index 2. The caller owns
        /// the child and must dispose it before this log is disposed.
        /// </summary>
        public PipelineLog OpenItem(PipelineLogContents contents)
        {
            AssertNotComplete();
            var item = new PipelineLog()
            {
                _contents = contents,
                _startTime = DateTime.UtcNow,
            };

            var index = AddToItems(item);
            _itemAddedHandler?.Invoke(this, index);
            return item;
        }
        /// <summary>
        /// Builds a detached snapshot recursively, one PipelineLogSet per entry. A leaf gets an
        /// empty Children array rather than null, so AddItemSet can iterate it.
        /// </summary>
        public PipelineLogSet ToLogSet()
        {
            return new PipelineLogSet()
            {
                Contents = _contents,
                Children = _items == null ? new PipelineLogSet[] { } : _items.Select(cur => cur.ToLogSet()).ToArray(),
            };
        }
        /// <summary>
        /// The int, long and float overloads only widen to double before the shared change check.
        /// </summary>
        public void SetProgress(int? position, int? length)
        {
            SetProgressInternal(position, length);
        }
        public void SetProgress(long? position, long? length)
        {
            SetProgressInternal(position, length);
        }
        public void SetProgress(float? position, float? length)
        {
            SetProgressInternal(position, length);
        }
        public void SetProgress(double? position, double? length)
        {
            SetProgressInternal(position, length);
        }

        /// <summary>
        /// The order matters. Children are checked first, then the flag and time are set, then
        /// Completed runs while the handlers still exist, and only after that are all three
        /// handlers dropped. A second Dispose fails the not-complete assertion, so an entry
        /// disposed by hand must not also sit in a using block.
        /// </summary>
        public void Dispose()
        {
            AssertNotComplete();

            if(_items != null)
            {
                foreach(var entry in _items)
                {
                    Assert.That(entry._isComplete, "log item {0} is not complete", entry.Contents);
                }
            }

            _isComplete = true;
            _completeTime = DateTime.UtcNow;
            _completedHandler?.Invoke(this);
            _completedHandler = null;
            _progressChangedHandler = null;
            _itemAddedHandler = null;
        }

        /// <summary>
        /// Compares both nullable values, treating null as different from any number, and notifies
        /// only on a real change. For example, going from (3, 10) to (3, 10) is silent, while (3,
        /// 10) to (4, 10) raises ProgressChanged.
        /// </summary>
        private void SetProgressInternal(double? position, double? length)
        {
            AssertNotComplete();

            if (_progressPosition != position || _progressLength != length)
            {
                _progressPosition = position;
                _progressLength = length;
                _progressChangedHandler?.Invoke(this);
            }
        }
        /// <summary>
        /// The returned index is the count before the add, which is the position the child now
        /// occupies.
        /// </summary>
        private int AddToItems(PipelineLog item)
        {
            if (_items == null)
                _items = new List<PipelineLog>();
            var index = _items.Count;
            _items.Add(item);
            return index;
        }
        private void AssertNotComplete()
        {
            Assert.That(!_isComplete, "this log has already been completed and may not be modified");
        }

        
        public IEnumerator<PipelineLog> GetEnumerator()
        {
            if (_items == null)
                return Enumerable.Empty<PipelineLog>().GetEnumerator();
            return _items.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        /// <summary>
        /// Walks pre-order and depth-first: the entry itself, then each child's subtree in
        /// insertion order. For a root with child A (which has child A1) and child B, the sequence
        /// is root, A, A1, B.
        /// </summary>
        public IEnumerable<PipelineLog> SelfAndChildren()
        {
            yield return this;
            if (_items == null)
                yield break;
            foreach (var child in _items)
                foreach (var cur in child.SelfAndChildren())
                    yield return cur;
        }


        public override string ToString()
        {
            return _contents.ToString();
        }

        /// <summary>
        /// These fields are protected so that PipelineLogRoot can read _items and _isComplete
        /// directly.
        /// </summary>
        protected bool _isComplete;

        protected List<PipelineLog> _items;

        protected PipelineLogContents _contents;
        protected DateTime _startTime;
        protected DateTime? _completeTime;
        protected double? _progressPosition;
        protected double? _progressLength;

        private PipelineLogEventHandler _progressChangedHandler;
        private PipelineLogItemEventHandler _itemAddedHandler;
        private PipelineLogEventHandler _completedHandler;
    }

    /// <summary>
    /// Shortcuts that build PipelineLogContents for the caller; the variants without Ref set
    /// ReferenceKey to null.
    /// </summary>
    public static class PipelineLoggerExtensions
    {
        public static void AddItem(this PipelineLog log, PipelineLogTypes logType, string message)
        {
            log.AddItem(new PipelineLogContents()
            {
                LogType = logType,
                ReferenceKey = null,
                Message = message,
            });
        }
        /// <summary>
        /// Runs string.Format only when at least one argument is given, so a message containing
        /// braces passes through untouched when there are none. For example, Info("{x}") records
        /// "{x}", while Info("{0} files", 3) records "3 files".
        /// </summary>
        public static void AddItem(this PipelineLog log, PipelineLogTypes logType, string message, params object[] param)
        {
            if (param != null && param.Length > 0)
            {
                message = string.Format(message, param);
            }
            AddItem(log, logType, message);
        }
        public static void Debug(this PipelineLog log, string message, params object[] param)
        {
            AddItem(log, PipelineLogTypes.Debug, message, param);
        }
        public static void Info(this PipelineLog log, string message, params object[] param)
        {
            AddItem(log, PipelineLogTypes.Info, message, param);
        }
        public static void Warn(this PipelineLog log, string message, params object[] param)
        {
            AddItem(log, PipelineLogTypes.Warn, message, param);
        }
        public static void Error(this PipelineLog log, string message, params object[] param)
        {
            AddItem(log, PipelineLogTypes.Error, message, param);
        }
        
        public static void AddItemRef(this PipelineLog log, PipelineLogTypes logType, Guid? referenceKey, string message)
        {
            log.AddItem(new PipelineLogContents()
            {
                LogType = logType,
                ReferenceKey = referenceKey,
                Message = message,
            });
        }
        public static void AddItemRef(this PipelineLog log, PipelineLogTypes logType, Guid? referenceKey, string message, params object[] param)
        {
            if (param != null && param.Length > 0)
            {
                message = string.Format(message, param);
            }
            AddItemRef(log, logType, referenceKey, message);
        }
        public static void DebugRef(this PipelineLog log, Guid? referenceKey, string message, params object[] param)
        {
            AddItemRef(log, PipelineLogTypes.Debug, referenceKey, message, param);
        }
        public static void InfoRef(this PipelineLog log, Guid? referenceKey, string message, params object[] param)
        {
            AddItemRef(log, PipelineLogTypes.Info, referenceKey, message, param);
        }
        public static void WarnRef(this PipelineLog log, Guid? referenceKey, string message, params object[] param)
        {
            AddItemRef(log, PipelineLogTypes.Warn, referenceKey, message, param);
        }
        public static void ErrorRef(this PipelineLog log, Guid? referenceKey, string message, params object[] param)
        {
            AddItemRef(log, PipelineLogTypes.Error, referenceKey, message, param);
        }


        public static PipelineLog OpenInfo(this PipelineLog log, string message)
        {
            return log.OpenItem(new PipelineLogContents()
            {
                LogType = PipelineLogTypes.Info,
                ReferenceKey = null,
                Message = message,
            });
        }
        /// <summary>
        /// Formats like the other params overloads, then defers to OpenItem with the Info type; the
        /// returned child is still open and must be disposed by the caller.
        /// </summary>
        public static PipelineLog OpenInfo(this PipelineLog log, string message, params object[] param)
        {
            if (param != null && param.Length > 0)
            {
                message = string.Format(message, param);
            }
            return OpenItem(log, PipelineLogTypes.Info, message);
        }

        public static PipelineLog OpenItem(this PipelineLog log, PipelineLogTypes logType, string message)
        {
            return log.OpenItem(new PipelineLogContents()
            {
                LogType = logType,
                ReferenceKey = null,
                Message = message,
            });
        }
        public static PipelineLog OpenItem(this PipelineLog log, PipelineLogTypes logType, string message, params object[] param)
        {
            if (param != null && param.Length > 0)
            {
                message = string.Format(message, param);
            }
            return OpenItem(log, logType, message);
        }

        public static PipelineLog OpenItemRef(this PipelineLog log, PipelineLogTypes logType, Guid? referenceKey, string message)
        {
            return log.OpenItem(new PipelineLogContents()
            {
                LogType = logType,
                ReferenceKey = referenceKey,
                Message = message,
            });
        }
        public static PipelineLog OpenItemRef(this PipelineLog log, PipelineLogTypes logType, Guid? referenceKey, string message, params object[] param)
        {
            if (param != null && param.Length > 0)
            {
                message = string.Format(message, param);
            }
            return OpenItemRef(log, logType, referenceKey, message);
        }

        /// <summary>
        /// Recreates a snapshot under this log with a new, formatted top message. The top entry
        /// keeps only the snapshot's log type and gets no reference key, while every descendant is
        /// copied with its full contents. Each using block disposes its entry after that entry's
        /// children, which satisfies Dispose's completeness check.
        /// </summary>
        public static void AddItemSet(this PipelineLog log, PipelineLogSet logSet, string newMessage, params object[] param)
        {
            using (var item = OpenItem(log, logSet.Contents.LogType, newMessage, param))
            {
                foreach (var child in logSet.Children)
                {
                    AddItemSet(item, child);
                }
            }
        }
        /// <summary>
        /// Copies the snapshot's contents unchanged at every level, depth-first.
        /// </summary>
        public static void AddItemSet(this PipelineLog log, PipelineLogSet logSet)
        {
            using (var item = log.OpenItem(logSet.Contents))
            {
                foreach (var child in logSet.Children)
                {
                    AddItemSet(item, child);
                }
            }
        }
        /// <summary>
        /// Checks only entries below this log, never this log's own type. With recursive set, each
        /// child is tested itself and then through its subtree before the next sibling, and the
        /// method returns at the first Error found.
        /// </summary>
        public static bool ContainsAnyErrors(this PipelineLog log, bool recursive)
        {
            var total = log.ItemCount;
            for (int index = 0; index < total; ++index)
            {
                var entry = log.GetItem(index);
                switch (entry.Contents.LogType)
                {
                    case PipelineLogTypes.Error:
                        return true;
                }
                if (recursive && entry.ContainsAnyErrors(true))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Adds a way to drop finished top-level entries while unfinished ones stay.
    /// </summary>
    public class PipelineLogRoot : PipelineLog
    {
        public event PipelineLogItemEventHandler ItemRemoved
        {
            add { if (!_isComplete) _logsRemovedHandler += value; }
            remove { if (!_isComplete) _logsRemovedHandler -= value; }
        }
        /// <summary>
        /// Walks backwards so that removing entry i does not shift the indices still to be visited.
        /// ItemRemoved fires before RemoveAt, so a handler receiving index i can still read that
        /// entry. For example, entries [done, open, done] report 2, then 0, leaving [open].
        /// </summary>
        public void ClearCompletedRootLogs()
        {
            var rootLogs = _items;
            if (rootLogs == null)
                return;
            for(int i = rootLogs.Count - 1; i >= 0; --i)
            {
                if (rootLogs[i].IsComplete)
                {
                    _logsRemovedHandler?.Invoke(this, i);
                    rootLogs.RemoveAt(i);
                }
            }
        }
        private PipelineLogItemEventHandler _logsRemovedHandler;
    }
}
