/*
 * A named jump target whose address is pinned once, like TeakAddress, with opcode methods that
 * move the VM to that address: unconditionally, on a bool popped from the stack, or on a bool only
 * peeked.
 */
namespace ModestTree.Teak.Engine
{
    public class TeakLabel
    {
        readonly string _name;
        int _address;
        bool _isPinned;

        public TeakLabel(string name)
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
                Assert.That(_isPinned, "Label is not pinned");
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
            Assert.That(!_isPinned, "Label is already pinned");

            _address = value;
            _isPinned = true;
        }

        public void OpJump(TeakVm vm)
        {
            vm.Goto(_address);
        }

        public void OpBranchTrue(TeakVm vm)
        {
            // The condition is popped, so it is consumed whether or not the branch is taken.
            if (vm.PopSingle<bool>())
            {
                vm.Goto(_address);
            }
        }

        public void OpBranchFalse(TeakVm vm)
        {
            if (!vm.PopSingle<bool>())
            {
                vm.Goto(_address);
            }
        }

        public void OpShortCircutTrue(TeakVm vm)
        {
            // Peeking leaves the bool on the stack on both paths, so the tested value stays
            // available after the jump or fall-through.
            if (vm.PeekSingle<bool>())
            {
                vm.Goto(_address);
            }
        }

        public void OpShortCircutFalse(TeakVm vm)
        {
            // Jumps when the top value is false, again without removing it.
            if (!vm.PeekSingle<bool>())
            {
                vm.Goto(_address);
            }
        }
    }
}
