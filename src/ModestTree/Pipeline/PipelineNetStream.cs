/*
 * Read-only stream of known length that one thread fills through WritePage and FlushPage while
 * another thread reads it. Data moves in fixed-size pages: the writer fills _writePage, and each
 * full or flushed page is queued in _pending and signalled on _available. Read then dequeues
 * pages, copies out of them and returns them to _pool for reuse. _pageLock guards only the queue
 * and the pool; _readPage and _readPos belong to the reader, and _writePage and _writePos to the
 * writer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace ModestTree.Pipeline
{
    public class PipelineNetStream : Stream
    {
        /// <summary>
        /// Head is the absolute stream position of Buffer[0] and Length the number of bytes filled,
        /// so a page covers Head to Head + Length.
        /// </summary>
        private class Page
        {
            public Byte[] Buffer;
            public long Head;
            public int Length;
        }

        /// <summary>
        /// 81920 bytes per page.
        /// </summary>
        static readonly int _pageSize = 1024 * 80;

        readonly long _length;

        /// <summary>
        /// Counts queued pages, not bytes: FlushPage releases it once for each page it enqueues.
        /// </summary>
        readonly SemaphoreSlim _available = new SemaphoreSlim(0);
        readonly Queue<Page> _pending = new Queue<Page>();
        readonly Stack<Page> _pool = new Stack<Page>();
        readonly Object _pageLock = new Object();
        Page _readPage;
        Page _writePage;
        long _readPos;
        long _writePos;

        public PipelineNetStream(long length)
        {
            _length = length;
        }

        #region Stream Internals

        private void FreePage(Page page)
        {
            lock (_pageLock)
            {
                _pool.Push(page);
            }
        }

        /// <summary>
        /// Takes a pooled page when there is one, otherwise allocates a new buffer; either way the
        /// page is reset to start at pos with nothing filled.
        /// </summary>
        private Page AllocPage(long pos)
        {
            lock (_pageLock)
            {
                Page page;
                if (_pool.Count > 0)
                {
                    page = _pool.Pop();
                }
                else
                {
                    page = new Page();
                    page.Buffer = new byte[_pageSize];
                }
                page.Head = pos;
                page.Length = 0;
                return page;
            }
        }

        #endregion

        #region Stream API

        // output may have very odd behavior if not all of count is consumed
        public override int Read(byte[] buffer, int offset, int count)
        {
            int consumed = 0;
            // Count is clamped to the bytes left in _length, so once everything has been read Read
            // returns 0. The first wait blocks indefinitely and later ones use a zero timeout, so
            // a call returns what it already has instead of waiting. E.g. with one 81920-byte page
            // queued and count 100000: all 81920 bytes are copied, the page goes back to the pool,
            // the next wait fails at once and 81920 is returned.
            var remaining = _length - _readPos;
            if (count > remaining)
                count = (int)remaining;

            while (count > 0)
            {
                if (_readPage == null)
                {
                    // We prefer not to waste time on a block if we've already
                    // processed data. This outputs always except the first loop
                    // if data is not immediately available.
                    int timeout = consumed > 0 ? 0 : -1;

                    // block until something is ready for us to consume
                    bool result = _available.Wait(timeout);

                    // this can only happen if timeout is set on the first entry
                    // to this loop and we have something to read ready, but it
                    // wasn't ready when we blocked the first time.
                    if (!result)
                        break;

                    lock (_pageLock)
                    {
                        _readPage = _pending.Dequeue();
                    }
                }

                // begin is where the read position falls inside the page, and available is what is
                // left after it; a page is freed only when fully consumed, so a partly read page
                // stays as _readPage for the next call.
                int begin = (int)(_readPos - _readPage.Head);
                int available = (int)((_readPage.Head + _readPage.Length) - _readPos);
                int copy = Math.Min(count, available);
                Buffer.BlockCopy(_readPage.Buffer, begin, buffer, offset, copy);
                _readPos += copy;
                consumed += copy;
                offset += copy;
                count -= copy;

                if (copy == available)
                {
                    FreePage(_readPage);
                    _readPage = null;
                }
            }
            return consumed;
        }

        /// <summary>
        /// Plain Write is refused; data enters only through WritePage.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush() {}

        /// <summary>
        /// Copies into the current write page, allocating one at _writePos when needed, and queues
        /// each page as soon as it fills. E.g. with _writePos at 80000 on a page whose Head is 0,
        /// available is 1920: writing 4096 bytes copies 1920, queues the page, then starts a new
        /// page at 81920 for the remaining 2176.
        /// </summary>
        public void WritePage(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                if (_writePage == null)
                    _writePage = AllocPage(_writePos);
                int available = (int)((_writePage.Head + _pageSize) - (_writePos));
                int copy = Math.Min(count, available);
                Buffer.BlockCopy(buffer, offset, _writePage.Buffer, _writePage.Length, copy);
                _writePos += copy;
                _writePage.Length += copy;
                offset += copy;
                count -= copy;

                if (copy == available)
                    FlushPage();
            }
        }

        public void FlushPage()
        {
            // Queues the current page even if it is not full, so the reader can reach the last
            // bytes of the stream; a missing or empty page is not queued, and the release happens
            // after the lock is left.
            bool dirty = false;
            lock (_pageLock)
            {
                if (_writePage != null && _writePage.Length > 0)
                {
                    _pending.Enqueue(_writePage);
                    _writePage = null;
                    dirty = true;
                }
            }
            if (dirty)
                _available.Release();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get { return _readPos; }
            set { throw new NotSupportedException(); }
        }

        #endregion
    }
}
