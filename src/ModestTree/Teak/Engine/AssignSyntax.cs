/*
 * Compiles an assignment. BuildEnter enters the target, then builds the value completely and, if
 * requested, replaces it with a memberwise copy. BuildGet then passes that value to the target's
 * BuildSet step and exits the target, so the target's enter and exit bracket the value's code. The
 * struct-clone path runs object.MemberwiseClone on the value, so a boxed value type is stored as a
 * new box rather than the source box. BuildExit adds nothing.
 */
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class AssignSyntax : TeakSyntax
    {
        /// <summary>
        /// Cached MethodInfo for object.MemberwiseClone. It is shared by every instance and filled
        /// on first use by ApplyStructClone.
        /// </summary>
        static MethodInfo _structCloneMethod;

        readonly TeakSyntax _instance;
        readonly TeakSyntax _value;
        readonly bool _structClone;

        public AssignSyntax(TeakSyntax instance, TeakSyntax value, bool structClone)
        {
            Assert.That(instance != null);
            Assert.That(value != null);

            _instance = instance;
            _value = value;
            _structClone = structClone;
        }

        public override void BuildEnter(TeakBytecode sb)
        {
            _instance.BuildEnter(sb);
            _value.BuildEnter(sb);
            
            _value.BuildGet(sb);
            _value.BuildExit(sb);

            // The copy op is emitted after the value's own exit step, so it acts on the finished
            // result at the top of the stack.
            if (_structClone)
            {
                sb.EmitOp(ApplyStructClone);
            }
        }
        
        public override void BuildGet(TeakBytecode sb)
        {
            _instance.BuildSet(sb);
            _instance.BuildExit(sb);
        }

        public override void BuildExit(TeakBytecode sb)
        {
        }

        static void ApplyStructClone(TeakVm vm)
        {
            if (_structCloneMethod == null)
            {
                _structCloneMethod = typeof(object).GetMethod(
                    "MemberwiseClone",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }

            vm.Push(_structCloneMethod.Invoke(vm.PopSingle(), null));
        }

        public new class Serializer : Serializer<AssignSyntax>
        {
            public override AssignSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new AssignSyntax(
                    serializer.Read<TeakSyntax>("Instance"),
                    serializer.Read<TeakSyntax>("Value"),
                    serializer.Read<bool>("StructClone"));
            }

            public override void SerializeConstructor(AssignSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Instance", value._instance);
                serializer.Write("Value", value._value);
                serializer.Write("StructClone", value._structClone);
            }
        }
    }
}
