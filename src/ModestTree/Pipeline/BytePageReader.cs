using System.IO;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Reads a stream a page at a time for hashing. NextPage fills Page with up to the page size
    /// and sets Count; IsLastPage is set once the page read reaches the end of the stream.
    /// NextByte walks the bytes from the start of the current page on, reading further pages as
    /// it goes, and gives -1 at the end.
    /// </summary>
    public class BytePageReader
    {
        readonly Stream _stream;
        readonly byte[] _page;
        int _count;
        int _index;
        bool _isLastPage;

        public BytePageReader(Stream stream, int pageSize)
        {
            _stream = stream;
            _page = new byte[pageSize];
        }

        public Stream BaseStream
        {
            get { return _stream; }
        }

        public byte[] Page
        {
            get { return _page; }
        }

        public int Count
        {
            get { return _count; }
        }

        public bool IsLastPage
        {
            get { return _isLastPage; }
        }

        public void NextPage()
        {
            _count = 0;
            _index = 0;

            while (_count < _page.Length)
            {
                var read = _stream.Read(_page, _count, _page.Length - _count);

                if (read == 0)
                {
                    break;
                }

                _count += read;
            }

            _isLastPage = _count < _page.Length || _stream.Position >= _stream.Length;
        }

        public int NextByte()
        {
            while (_index >= _count)
            {
                if (_isLastPage)
                {
                    return -1;
                }

                NextPage();
            }

            return _page[_index++];
        }
    }
}
