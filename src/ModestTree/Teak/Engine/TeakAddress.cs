/*
 * Holds a named integer address that starts unset and is fixed exactly once through Pin. Reading
 * Address before pinning, or pinning a second time, fails an assertion.
 */
namespace ModestTree.Teak.Engine
{
    public class TeakAddress
    {
        readonly string _name;
        int _address;
        bool _isPinned;

        public TeakAddress(string name)
        {
            _name = name;
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public int Address
        {
            get
            {
                Assert.That(_isPinned, "Address is not pinned");
                return _address;
            }
        }

        public bool IsPinned
        {
            get
            {
                return _isPinned;
            }
        }

        public void Pin(int value)
        {
            // There is no way to unpin, so the first pinned value stays for the object's lifetime.
            Assert.That(!_isPinned, "Address is already pinned");

            _address = value;
            _isPinned = true;
        }
    }
}
