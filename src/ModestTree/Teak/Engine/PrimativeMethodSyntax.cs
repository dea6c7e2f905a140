/*
 * Wraps one named primitive operation of a stack virtual machine as a syntax node. The constructor
 * resolves the operation name to a public static handler in this class by reflection and binds it
 * once as a TeakVm.Op delegate. Both the bytecode path (BuildGet) and the immediate path
 * (Evaluate) run that same delegate. Each handler pops its operands from the VM stack, right-hand
 * operand first, applies an ordinary C# operator and pushes one result. The handlers cover VM
 * status flags, object equality, string concatenation, boolean negation, and arithmetic,
 * comparisons and casts among twelve numeric and char types. The nested Serializer saves only the
 * name and rebuilds the delegate through the constructor.
 */
using System;
using ModestTree.Util;
using ModestTree.Teak.Engine;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// One instance stands for one fixed operation. Its whole behaviour comes from the delegate
    /// chosen in the constructor, so instances differ only by the name they were built with.
    /// </summary>
    public class PrimativeMethodSyntax : TeakSyntax
    {
        /// <summary>
        /// The name exactly as passed to the constructor. Nothing here uses it except the
        /// serializer, which saves it. Renaming a handler method therefore stops previously saved
        /// data from resolving to it.
        /// </summary>
        readonly string _op;
        /// <summary>
        /// Bound once at construction and never replaced. BuildGet emits it and Evaluate calls it,
        /// which keeps compiled and directly evaluated results identical.
        /// </summary>
        readonly TeakVm.Op _get;

        /// <summary>
        /// The op string must exactly match, including case, the name of a public method of this
        /// class whose signature fits TeakVm.Op, for example "Add_Int32_Int32".
        /// </summary>
        public PrimativeMethodSyntax(string op)
        {
            // GetMethod(string) searches public members only, by exact name. Every handler name
            // here is unique, so no overload ambiguity arises. Adding a second public method with
            // an existing handler's name would make this lookup throw AmbiguousMatchException.
            var method = typeof(PrimativeMethodSyntax).GetMethod(op);
            // The method is null for an unknown or mis-cased name, such as "add_int32_int32", or
            // for a pairing that has no handler, such as "Neg_UInt64". Such a name fails this
            // Assert.That check.
            Assert.That(method != null);
            _op = op;
            // Binds the static handler directly, so later calls avoid reflection. A name that
            // resolves to a method whose parameters or return type do not fit TeakVm.Op makes
            // CreateDelegate throw here, before any bytecode is built.
            _get = (TeakVm.Op)Delegate.CreateDelegate(
                typeof(TeakVm.Op), method);
        }

        /// <summary>
        /// Emits the delegate itself rather than evaluating now. The handler runs only when the
        /// bytecode executes, so the Vm_ status handlers report the VM's state at run time, not at
        /// build time.
        /// </summary>
        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(_get);
        }

        /// <summary>
        /// Runs the operation immediately against the given VM. The stack effect matches executing
        /// the op emitted by BuildGet: pop the operands, then push one result.
        /// </summary>
        public override void Evaluate(TeakVm vm)
        {
            _get(vm);
        }

        /// <summary>
        /// Pops nothing and pushes one value, so the stack grows by one. The value is read from the
        /// VM at the moment the handler runs.
        /// </summary>
        public static void Vm_IsDebugging(TeakVm vm)
        {
            vm.Push(vm.IsDebugging);
        }

        /// <summary>
        /// Same shape as Vm_IsDebugging. It pushes the current IsIgnoringAnimations value and
        /// leaves existing stack entries alone.
        /// </summary>
        public static void Vm_IsIgnoringAnimations(TeakVm vm)
        {
            vm.Push(vm.IsIgnoringAnimations);
        }

        /// <summary>
        /// Pushes the current IsIgnoringUserInput value without popping.
        /// </summary>
        public static void Vm_IsIgnoringUserInput(TeakVm vm)
        {
            vm.Push(vm.IsIgnoringUserInput);
        }

        /// <summary>
        /// Pushes the current IsRunningAnimations value without popping.
        /// </summary>
        public static void Vm_IsRunningAnimations(TeakVm vm)
        {
            vm.Push(vm.IsRunningAnimations);
        }

        /// <summary>
        /// Pushes the current IsRunningUserInput value without popping.
        /// </summary>
        public static void Vm_IsRunningUserInput(TeakVm vm)
        {
            vm.Push(vm.IsRunningUserInput);
        }

        #region 

        /// <summary>
        /// Uses static Object.Equals. It returns true for two nulls or the same reference, false
        /// when exactly one operand is null, and otherwise calls arg1.Equals(arg2). Because boxed
        /// values compare by type too, an Int32 1 and an Int64 1 give false.
        /// </summary>
        public static void Eq_Object_Object(TeakVm vm) { var arg2 = vm.PopSingle<Object>(); var arg1 = vm.PopSingle<Object>(); vm.Push(Object.Equals(arg1, arg2)); }
        /// <summary>
        /// The exact negation of Eq_Object_Object. Two nulls push false, and boxed Int32 1 against
        /// boxed Int64 1 pushes true.
        /// </summary>
        public static void Neq_Object_Object(TeakVm vm) { var arg2 = vm.PopSingle<Object>(); var arg1 = vm.PopSingle<Object>(); vm.Push(!Object.Equals(arg1, arg2)); }
        /// <summary>
        /// C# string concatenation treats null as empty. "a" + null pushes "a", and null + null
        /// pushes an empty string rather than null.
        /// </summary>
        public static void Add_String_String(TeakVm vm) { var arg2 = vm.PopSingle<String>(); var arg1 = vm.PopSingle<String>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// The object operand is on top of the stack, so it is popped first. A null object
        /// contributes nothing, and other objects contribute their ToString text: "n=" and a boxed
        /// 5 push "n=5".
        /// </summary>
        public static void Add_String_Object(TeakVm vm) { var arg2 = vm.PopSingle<Object>(); var arg1 = vm.PopSingle<String>(); vm.Push(arg1 + ((arg2 != null) ? arg2.ToString() : null)); }
        /// <summary>
        /// Mirror of Add_String_Object. Here the string was pushed last and is popped first, and
        /// the object's text goes in front of it.
        /// </summary>
        public static void Add_Object_String(TeakVm vm) { var arg2 = vm.PopSingle<String>(); var arg1 = vm.PopSingle<Object>(); vm.Push(((arg1 != null) ? arg1.ToString() : null) + arg2); }


        /// <summary>
        /// Pops one Boolean and pushes its negation. The stack depth stays the same.
        /// </summary>
        public static void Not_Boolean(TeakVm vm) { var arg1 = vm.PopSingle<Boolean>(); vm.Push(!arg1); }

        /// <summary>
        /// Pops two Booleans and pushes whether they are equal. For Booleans this is the inverse of
        /// exclusive-or.
        /// </summary>
        public static void Eq_Boolean_Boolean(TeakVm vm) { var arg2 = vm.PopSingle<Boolean>(); var arg1 = vm.PopSingle<Boolean>(); vm.Push(arg1 == arg2); }
        public static void Neq_Boolean_Boolean(TeakVm vm) { var arg2 = vm.PopSingle<Boolean>(); var arg1 = vm.PopSingle<Boolean>(); vm.Push(arg1 != arg2); }

        /// <summary>
        /// C# promotes a byte to int before negation, so the value passed to Push is an int. For
        /// example, 200 pushes -200 rather than a wrapped byte.
        /// </summary>
        public static void Neg_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push(-arg1); }

        /// <summary>
        /// The byte operands are promoted to int, so the sum is an int and never wraps. For
        /// example, 200 + 100 pushes 300.
        /// </summary>
        public static void Add_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// Operand order matters. Pushing 3 and then 5 pops 5 as arg2 and gives 3 - 5 = -2, an int.
        /// </summary>
        public static void Sub_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 - arg2); }
        /// <summary>
        /// The int result holds any byte product. For example, 255 * 255 pushes 65025.
        /// </summary>
        public static void Mul_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Integer division truncates: 7 / 2 pushes 3. A zero divisor throws DivideByZeroException.
        /// </summary>
        public static void Div_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 / arg2); }
        /// <summary>
        /// Pushes the integer remainder: 7 % 3 pushes 1. A zero divisor throws
        /// DivideByZeroException.
        /// </summary>
        public static void Mod_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 % arg2); }

        /// <summary>
        /// The comparison handlers compare the promoted int values and push a Boolean. As with
        /// arithmetic, arg1 is the deeper stack entry: pushing 3 and then 5 makes Lt_Byte_Byte push
        /// true.
        /// </summary>
        public static void Eq_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 == arg2); }
        public static void Neq_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 != arg2); }
        public static void Lt_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 < arg2); }
        public static void Gt_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 > arg2); }
        public static void Lte_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Byte_Byte(TeakVm vm) { var arg2 = vm.PopSingle<Byte>(); var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Each same-type cast just pops and re-pushes the value. This gives every source/target
        /// pairing a handler, including identical types.
        /// </summary>
        public static void Cast_Byte_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push(arg1); }
        /// <summary>
        /// In C#'s default unchecked context the eight bits are reinterpreted. For example, 200
        /// becomes -56.
        /// </summary>
        public static void Cast_Byte_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((SByte)arg1); }
        /// <summary>
        /// Maps the byte to the char with that code: 66 becomes 'B'.
        /// </summary>
        public static void Cast_Byte_Char(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Char)arg1); }
        public static void Cast_Byte_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Int16)arg1); }
        public static void Cast_Byte_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((UInt16)arg1); }
        /// <summary>
        /// Casts from Byte to the wider integer, floating and decimal types keep the value exactly.
        /// For example, 255 stays 255.
        /// </summary>
        public static void Cast_Byte_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Int32)arg1); }
        public static void Cast_Byte_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((UInt32)arg1); }
        public static void Cast_Byte_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Int64)arg1); }
        public static void Cast_Byte_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((UInt64)arg1); }
        public static void Cast_Byte_Single(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Single)arg1); }
        public static void Cast_Byte_Double(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Double)arg1); }
        public static void Cast_Byte_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Byte>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Promotes the value to int before negating. For example, -128 pushes 128, which an sbyte
        /// could not hold.
        /// </summary>
        public static void Neg_SByte(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push(-arg1); }

        /// <summary>
        /// The result is an int, so 100 + 100 pushes 200 without wrapping.
        /// </summary>
        public static void Add_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 + arg2); }
        public static void Sub_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 - arg2); }
        public static void Mul_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Integer division truncates toward zero: -7 / 2 pushes -3.
        /// </summary>
        public static void Div_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 / arg2); }
        /// <summary>
        /// The remainder takes the sign of the dividend: -7 % 3 pushes -1, and 7 % -3 pushes 1.
        /// </summary>
        public static void Mod_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 % arg2); }
  
        public static void Eq_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 == arg2); }
        public static void Neq_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 != arg2); }
        public static void Lt_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 < arg2); }
        public static void Gt_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 > arg2); }
        public static void Lte_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 <= arg2); }
        public static void Gte_SByte_SByte(TeakVm vm) { var arg2 = vm.PopSingle<SByte>(); var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Reinterprets the bits in the unchecked context, so -1 becomes 255.
        /// </summary>
        public static void Cast_SByte_Byte(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Byte)arg1); }
        public static void Cast_SByte_SByte(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push(arg1); }
        public static void Cast_SByte_Char(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Char)arg1); }
        public static void Cast_SByte_Int16(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Int16)arg1); }
        public static void Cast_SByte_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((UInt16)arg1); }
        public static void Cast_SByte_Int32(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Int32)arg1); }
        public static void Cast_SByte_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((UInt32)arg1); }
        public static void Cast_SByte_Int64(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Int64)arg1); }
        /// <summary>
        /// Sign extension carries into unsigned targets, so -1 becomes 18446744073709551615.
        /// </summary>
        public static void Cast_SByte_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((UInt64)arg1); }
        public static void Cast_SByte_Single(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Single)arg1); }
        public static void Cast_SByte_Double(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Double)arg1); }
        public static void Cast_SByte_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<SByte>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// A char is promoted to its int code before negation. For example, 'A' pushes -65, an int,
        /// not a char.
        /// </summary>
        public static void Neg_Char(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push(-arg1); }

        /// <summary>
        /// Adds the two codes as ints, so 'A' + 'B' pushes 131 rather than a char.
        /// </summary>
        public static void Add_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// Subtracts the two codes as ints: 'a' - 'A' pushes 32.
        /// </summary>
        public static void Sub_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 - arg2); }
        public static void Mul_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 * arg2); }
        public static void Div_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 / arg2); }
        public static void Mod_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 % arg2); }

        public static void Eq_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 == arg2); }
        public static void Neq_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 != arg2); }
        /// <summary>
        /// Char comparisons are ordinal on UTF-16 code units. 'Z' &lt; 'a' is true because
        /// uppercase letters have lower codes.
        /// </summary>
        public static void Lt_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 < arg2); }
        public static void Gt_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 > arg2); }
        public static void Lte_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Char_Char(TeakVm vm) { var arg2 = vm.PopSingle<Char>(); var arg1 = vm.PopSingle<Char>(); vm.Push(arg1 >= arg2); }
        
        public static void Cast_Char_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Byte)arg1); }
        public static void Cast_Char_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((SByte)arg1); }
        public static void Cast_Char_Char(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push(arg1); }
        public static void Cast_Char_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Int16)arg1); }
        public static void Cast_Char_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((UInt16)arg1); }
        /// <summary>
        /// Widens to the code value: 'A' becomes 65.
        /// </summary>
        public static void Cast_Char_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Int32)arg1); }
        public static void Cast_Char_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((UInt32)arg1); }
        public static void Cast_Char_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Int64)arg1); }
        public static void Cast_Char_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((UInt64)arg1); }
        public static void Cast_Char_Single(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Single)arg1); }
        public static void Cast_Char_Double(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Double)arg1); }
        public static void Cast_Char_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Char>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Promotes to int, so -32768 negates to 32768 instead of wrapping.
        /// </summary>
        public static void Neg_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push(-arg1); }

        /// <summary>
        /// Short operands are promoted to int, so 30000 + 30000 pushes 60000.
        /// </summary>
        public static void Add_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 + arg2); }
        public static void Sub_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 - arg2); }
        public static void Mul_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 * arg2); }
        public static void Div_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 / arg2); }
        public static void Mod_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 % arg2); }

        public static void Eq_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 == arg2); }
        public static void Neq_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 != arg2); }
        public static void Lt_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 < arg2); }
        public static void Gt_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 > arg2); }
        public static void Lte_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Int16_Int16(TeakVm vm) { var arg2 = vm.PopSingle<Int16>(); var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Keeps the low eight bits in the unchecked context: 300 becomes 44, and -1 becomes 255.
        /// </summary>
        public static void Cast_Int16_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Byte)arg1); }
        public static void Cast_Int16_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((SByte)arg1); }
        public static void Cast_Int16_Char(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Char)arg1); }
        public static void Cast_Int16_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push(arg1); }
        /// <summary>
        /// Reinterprets the 16 bits, so -1 becomes 65535.
        /// </summary>
        public static void Cast_Int16_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((UInt16)arg1); }
        public static void Cast_Int16_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Int32)arg1); }
        /// <summary>
        /// Sign-extends before reinterpreting as unsigned, so -1 becomes 4294967295.
        /// </summary>
        public static void Cast_Int16_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((UInt32)arg1); }
        public static void Cast_Int16_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Int64)arg1); }
        public static void Cast_Int16_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((UInt64)arg1); }
        public static void Cast_Int16_Single(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Single)arg1); }
        public static void Cast_Int16_Double(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Double)arg1); }
        public static void Cast_Int16_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Int16>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// A ushort is promoted to int before negation, so 65535 pushes -65535 as an int.
        /// </summary>
        public static void Neg_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push(-arg1); }

        public static void Add_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// The int result can go negative: 1 - 2 pushes -1 rather than a wrapped ushort.
        /// </summary>
        public static void Sub_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 - arg2); }
        public static void Mul_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 * arg2); }
        public static void Div_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 / arg2); }
        public static void Mod_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 % arg2); }

        public static void Eq_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 == arg2); }
        public static void Neq_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 != arg2); }
        public static void Lt_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 < arg2); }
        public static void Gt_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 > arg2); }
        public static void Lte_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 <= arg2); }
        public static void Gte_UInt16_UInt16(TeakVm vm) { var arg2 = vm.PopSingle<UInt16>(); var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1 >= arg2); }

        public static void Cast_UInt16_Byte(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Byte)arg1); }
        /// <summary>
        /// Keeps the low eight bits as signed: 200 becomes -56.
        /// </summary>
        public static void Cast_UInt16_SByte(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((SByte)arg1); }
        public static void Cast_UInt16_Char(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Char)arg1); }
        /// <summary>
        /// Reinterprets the 16 bits: 65535 becomes -1.
        /// </summary>
        public static void Cast_UInt16_Int16(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Int16)arg1); }
        public static void Cast_UInt16_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push(arg1); }
        public static void Cast_UInt16_Int32(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Int32)arg1); }
        public static void Cast_UInt16_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((UInt32)arg1); }
        public static void Cast_UInt16_Int64(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Int64)arg1); }
        public static void Cast_UInt16_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((UInt64)arg1); }
        public static void Cast_UInt16_Single(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Single)arg1); }
        public static void Cast_UInt16_Double(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Double)arg1); }
        public static void Cast_UInt16_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<UInt16>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// In the unchecked context Int32.MinValue negates to itself. Every other value negates
        /// exactly.
        /// </summary>
        public static void Neg_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push(-arg1); }

        /// <summary>
        /// Int32 addition wraps in the unchecked context: Int32.MaxValue + 1 pushes Int32.MinValue.
        /// </summary>
        public static void Add_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 + arg2); }
        public static void Sub_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 - arg2); }
        /// <summary>
        /// Multiplication wraps the same way: 65536 * 65536 pushes 0.
        /// </summary>
        public static void Mul_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Truncates toward zero. A zero divisor throws DivideByZeroException.
        /// </summary>
        public static void Div_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 / arg2); }
        public static void Mod_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 % arg2); }

        public static void Eq_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 == arg2); }
        public static void Neq_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 != arg2); }
        /// <summary>
        /// Signed comparison, so -1 &lt; 0 is true. Operand order follows the push order.
        /// </summary>
        public static void Lt_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 < arg2); }
        public static void Gt_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 > arg2); }
        public static void Lte_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Int32_Int32(TeakVm vm) { var arg2 = vm.PopSingle<Int32>(); var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Keeps the low eight bits: 256 becomes 0, and 257 becomes 1.
        /// </summary>
        public static void Cast_Int32_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Byte)arg1); }
        public static void Cast_Int32_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((SByte)arg1); }
        /// <summary>
        /// Keeps the low 16 bits as a code unit: 65601 becomes 'A' (code 65).
        /// </summary>
        public static void Cast_Int32_Char(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Char)arg1); }
        public static void Cast_Int32_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Int16)arg1); }
        public static void Cast_Int32_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((UInt16)arg1); }
        public static void Cast_Int32_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push(arg1); }
        /// <summary>
        /// Reinterprets the bits, so -1 becomes 4294967295.
        /// </summary>
        public static void Cast_Int32_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((UInt32)arg1); }
        public static void Cast_Int32_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Int64)arg1); }
        public static void Cast_Int32_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((UInt64)arg1); }
        /// <summary>
        /// A float holds 24 significant bits, so large values round. For example, 16777217 becomes
        /// 16777216.
        /// </summary>
        public static void Cast_Int32_Single(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Single)arg1); }
        public static void Cast_Int32_Double(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Double)arg1); }
        public static void Cast_Int32_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Int32>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// The value is widened to Int64 before negation, so the result is a long and every uint
        /// negates exactly. For example, 4000000000 pushes -4000000000.
        /// </summary>
        public static void Neg_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push(-(Int64)arg1); }

        /// <summary>
        /// UInt32 arithmetic stays uint and wraps: 4294967295 + 1 pushes 0.
        /// </summary>
        public static void Add_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// Unlike the narrower types, no promotion to int happens here. Pushing 3 and then 5 gives
        /// 4294967294, not -2.
        /// </summary>
        public static void Sub_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 - arg2); }
        public static void Mul_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Unsigned division truncates. A zero divisor throws DivideByZeroException.
        /// </summary>
        public static void Div_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 / arg2); }
        public static void Mod_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 % arg2); }

        public static void Eq_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 == arg2); }
        public static void Neq_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 != arg2); }
        /// <summary>
        /// Unsigned comparison, so 4294967295 counts as the largest value, not as -1.
        /// </summary>
        public static void Lt_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 < arg2); }
        public static void Gt_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 > arg2); }
        public static void Lte_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 <= arg2); }
        public static void Gte_UInt32_UInt32(TeakVm vm) { var arg2 = vm.PopSingle<UInt32>(); var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1 >= arg2); }

        public static void Cast_UInt32_Byte(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Byte)arg1); }
        public static void Cast_UInt32_SByte(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((SByte)arg1); }
        public static void Cast_UInt32_Char(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Char)arg1); }
        public static void Cast_UInt32_Int16(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Int16)arg1); }
        public static void Cast_UInt32_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((UInt16)arg1); }
        /// <summary>
        /// Reinterprets the 32 bits: 4294967295 becomes -1.
        /// </summary>
        public static void Cast_UInt32_Int32(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Int32)arg1); }
        public static void Cast_UInt32_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push(arg1); }
        public static void Cast_UInt32_Int64(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Int64)arg1); }
        public static void Cast_UInt32_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((UInt64)arg1); }
        /// <summary>
        /// Rounds to the nearest float, so 4294967295 becomes 4294967296.
        /// </summary>
        public static void Cast_UInt32_Single(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Single)arg1); }
        public static void Cast_UInt32_Double(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Double)arg1); }
        public static void Cast_UInt32_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<UInt32>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Negates exactly, except that Int64.MinValue negates to itself in the unchecked context.
        /// </summary>
        public static void Neg_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push(-arg1); }

        /// <summary>
        /// Wraps on overflow in the unchecked context: Int64.MaxValue + 1 pushes Int64.MinValue.
        /// </summary>
        public static void Add_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 + arg2); }
        public static void Sub_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 - arg2); }
        public static void Mul_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 * arg2); }
        public static void Div_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 / arg2); }
        public static void Mod_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 % arg2); }

        public static void Eq_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 == arg2); }
        public static void Neq_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 != arg2); }
        public static void Lt_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 < arg2); }
        public static void Gt_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 > arg2); }
        public static void Lte_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Int64_Int64(TeakVm vm) { var arg2 = vm.PopSingle<Int64>(); var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Keeps the low eight bits, the same way as the narrower integer-to-byte casts.
        /// </summary>
        public static void Cast_Int64_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Byte)arg1); }
        public static void Cast_Int64_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((SByte)arg1); }
        public static void Cast_Int64_Char(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Char)arg1); }
        public static void Cast_Int64_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Int16)arg1); }
        public static void Cast_Int64_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((UInt16)arg1); }
        /// <summary>
        /// Keeps the low 32 bits: 4294967296 becomes 0.
        /// </summary>
        public static void Cast_Int64_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Int32)arg1); }
        public static void Cast_Int64_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((UInt32)arg1); }
        public static void Cast_Int64_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push(arg1); }
        /// <summary>
        /// Reinterprets the 64 bits: -1 becomes 18446744073709551615.
        /// </summary>
        public static void Cast_Int64_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((UInt64)arg1); }
        public static void Cast_Int64_Single(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Single)arg1); }
        /// <summary>
        /// A double holds 53 significant bits, so 9007199254740993 becomes 9007199254740992.
        /// </summary>
        public static void Cast_Int64_Double(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Double)arg1); }
        public static void Cast_Int64_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Int64>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// C# defines no unary minus for ulong, so this group has no negation handler, and the name
        /// "Neg_UInt64" fails the constructor's check. Addition wraps: UInt64.MaxValue + 1 pushes
        /// 0.
        /// </summary>
        public static void Add_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 + arg2); }
        /// <summary>
        /// Stays unsigned and wraps: 0 - 1 pushes 18446744073709551615.
        /// </summary>
        public static void Sub_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 - arg2); }
        public static void Mul_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 * arg2); }
        public static void Div_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 / arg2); }
        public static void Mod_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 % arg2); }

        public static void Eq_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 == arg2); }
        public static void Neq_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 != arg2); }
        public static void Lt_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 < arg2); }
        public static void Gt_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 > arg2); }
        public static void Lte_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 <= arg2); }
        public static void Gte_UInt64_UInt64(TeakVm vm) { var arg2 = vm.PopSingle<UInt64>(); var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1 >= arg2); }

        public static void Cast_UInt64_Byte(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Byte)arg1); }
        public static void Cast_UInt64_SByte(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((SByte)arg1); }
        public static void Cast_UInt64_Char(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Char)arg1); }
        public static void Cast_UInt64_Int16(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Int16)arg1); }
        public static void Cast_UInt64_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((UInt16)arg1); }
        public static void Cast_UInt64_Int32(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Int32)arg1); }
        public static void Cast_UInt64_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((UInt32)arg1); }
        /// <summary>
        /// Reinterprets the 64 bits: 18446744073709551615 becomes -1.
        /// </summary>
        public static void Cast_UInt64_Int64(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Int64)arg1); }
        public static void Cast_UInt64_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push(arg1); }
        public static void Cast_UInt64_Single(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Single)arg1); }
        /// <summary>
        /// Values above 2^53 round to the nearest representable double.
        /// </summary>
        public static void Cast_UInt64_Double(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Double)arg1); }
        /// <summary>
        /// Every ulong fits exactly in a decimal.
        /// </summary>
        public static void Cast_UInt64_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<UInt64>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Negation flips the sign bit, so 0 becomes -0 and NaN stays NaN.
        /// </summary>
        public static void Neg_Single(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push(-arg1); }

        /// <summary>
        /// Float overflow does not throw. For example, Single.MaxValue + Single.MaxValue pushes
        /// positive infinity.
        /// </summary>
        public static void Add_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 + arg2); }
        public static void Sub_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 - arg2); }
        public static void Mul_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Floating division never throws: 1 / 0 pushes positive infinity, and 0 / 0 pushes NaN.
        /// </summary>
        public static void Div_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 / arg2); }
        /// <summary>
        /// The remainder keeps the dividend's sign: 5.5 % 2 pushes 1.5, and -5.5 % 2 pushes -1.5.
        /// Any value % 0 pushes NaN.
        /// </summary>
        public static void Mod_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 % arg2); }

        /// <summary>
        /// NaN equals nothing, including itself, while 0 and -0 compare equal.
        /// </summary>
        public static void Eq_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 == arg2); }
        /// <summary>
        /// Pushes true whenever either operand is NaN.
        /// </summary>
        public static void Neq_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 != arg2); }
        /// <summary>
        /// Every ordering comparison involving NaN is false, so Lt and Gte can both push false for
        /// the same pair.
        /// </summary>
        public static void Lt_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 < arg2); }
        public static void Gt_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 > arg2); }
        public static void Lte_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Single_Single(TeakVm vm) { var arg2 = vm.PopSingle<Single>(); var arg1 = vm.PopSingle<Single>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Float-to-integer casts drop the fraction toward zero: 3.9 becomes 3, and -3.9 becomes
        /// -3. For NaN or out-of-range values, the unchecked result is not defined by C#.
        /// </summary>
        public static void Cast_Single_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Byte)arg1); }
        public static void Cast_Single_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((SByte)arg1); }
        public static void Cast_Single_Char(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Char)arg1); }
        public static void Cast_Single_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Int16)arg1); }
        public static void Cast_Single_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((UInt16)arg1); }
        public static void Cast_Single_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Int32)arg1); }
        public static void Cast_Single_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((UInt32)arg1); }
        public static void Cast_Single_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Int64)arg1); }
        public static void Cast_Single_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((UInt64)arg1); }
        public static void Cast_Single_Single(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push(arg1); }
        /// <summary>
        /// Widening is exact but exposes the float's binary value. For example, 0.1f becomes
        /// 0.100000001490116….
        /// </summary>
        public static void Cast_Single_Double(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Double)arg1); }
        /// <summary>
        /// Throws OverflowException for NaN, infinity or values beyond decimal's range.
        /// </summary>
        public static void Cast_Single_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Single>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Behaves like Neg_Single: 0 becomes -0, and NaN stays NaN.
        /// </summary>
        public static void Neg_Double(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push(-arg1); }

        /// <summary>
        /// Double arithmetic follows the same IEEE rules as the Single group: overflow gives
        /// infinity rather than an exception.
        /// </summary>
        public static void Add_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 + arg2); }
        public static void Sub_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 - arg2); }
        public static void Mul_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// Division never throws: 1 / 0 pushes infinity, and 0 / 0 pushes NaN.
        /// </summary>
        public static void Div_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 / arg2); }
        public static void Mod_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 % arg2); }

        /// <summary>
        /// NaN == NaN is false. Use Neq_Double_Double to detect inequality, which pushes true for
        /// NaN.
        /// </summary>
        public static void Eq_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 == arg2); }
        public static void Neq_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 != arg2); }
        public static void Lt_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 < arg2); }
        public static void Gt_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 > arg2); }
        public static void Lte_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Double_Double(TeakVm vm) { var arg2 = vm.PopSingle<Double>(); var arg1 = vm.PopSingle<Double>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Truncates toward zero like the Single casts. Out-of-range values and NaN are not defined
        /// in the unchecked context.
        /// </summary>
        public static void Cast_Double_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Byte)arg1); }
        public static void Cast_Double_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((SByte)arg1); }
        public static void Cast_Double_Char(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Char)arg1); }
        public static void Cast_Double_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Int16)arg1); }
        public static void Cast_Double_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((UInt16)arg1); }
        public static void Cast_Double_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Int32)arg1); }
        public static void Cast_Double_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((UInt32)arg1); }
        public static void Cast_Double_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Int64)arg1); }
        public static void Cast_Double_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((UInt64)arg1); }
        /// <summary>
        /// Rounds to the nearest float. Magnitudes beyond float's range become infinity, for
        /// example 1e39.
        /// </summary>
        public static void Cast_Double_Single(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Single)arg1); }
        public static void Cast_Double_Double(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Double)arg1); }
        /// <summary>
        /// Throws OverflowException for NaN, infinity or magnitudes above about 7.9e28.
        /// </summary>
        public static void Cast_Double_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Double>(); vm.Push((Decimal)arg1); }

        /// <summary>
        /// Decimal negation is exact for every value.
        /// </summary>
        public static void Neg_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push(-arg1); }

        /// <summary>
        /// Decimal arithmetic throws OverflowException when the result leaves decimal's range, even
        /// in an unchecked context.
        /// </summary>
        public static void Add_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 + arg2); }
        public static void Sub_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 - arg2); }
        public static void Mul_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 * arg2); }
        /// <summary>
        /// A zero divisor throws DivideByZeroException. A non-terminating quotient is rounded to
        /// decimal's precision: 1 / 3 pushes 0.3333333333333333333333333333.
        /// </summary>
        public static void Div_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 / arg2); }
        /// <summary>
        /// The remainder keeps the dividend's sign: 7.5 % 2 pushes 1.5.
        /// </summary>
        public static void Mod_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 % arg2); }

        /// <summary>
        /// Equality ignores scale, so 1.0 and 1.00 compare equal.
        /// </summary>
        public static void Eq_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 == arg2); }
        public static void Neq_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 != arg2); }
        public static void Lt_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 < arg2); }
        public static void Gt_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 > arg2); }
        public static void Lte_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 <= arg2); }
        public static void Gte_Decimal_Decimal(TeakVm vm) { var arg2 = vm.PopSingle<Decimal>(); var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1 >= arg2); }

        /// <summary>
        /// Decimal-to-integer casts truncate toward zero (3.9 becomes 3). They throw
        /// OverflowException when the truncated value does not fit, for example 300 to Byte,
        /// regardless of checked context.
        /// </summary>
        public static void Cast_Decimal_Byte(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Byte)arg1); }
        public static void Cast_Decimal_SByte(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((SByte)arg1); }
        /// <summary>
        /// Truncates to an integer code and throws OverflowException outside 0 to 65535.
        /// </summary>
        public static void Cast_Decimal_Char(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Char)arg1); }
        public static void Cast_Decimal_Int16(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Int16)arg1); }
        public static void Cast_Decimal_UInt16(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((UInt16)arg1); }
        public static void Cast_Decimal_Int32(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Int32)arg1); }
        public static void Cast_Decimal_UInt32(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((UInt32)arg1); }
        public static void Cast_Decimal_Int64(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Int64)arg1); }
        public static void Cast_Decimal_UInt64(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((UInt64)arg1); }
        /// <summary>
        /// Rounds to the nearest float, so digits beyond float precision are lost.
        /// </summary>
        public static void Cast_Decimal_Single(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Single)arg1); }
        public static void Cast_Decimal_Double(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push((Double)arg1); }
        public static void Cast_Decimal_Decimal(TeakVm vm) { var arg1 = vm.PopSingle<Decimal>(); vm.Push(arg1); }
        #endregion
 
        /// <summary>
        /// Persists a node as its operation name alone. The bound delegate is never written,
        /// because it can be rebuilt from the name.
        /// </summary>
        public class Serializer : Serializer<PrimativeMethodSyntax>
        {
            /// <summary>
            /// The version argument is ignored. The stored "Op" name goes through the normal
            /// constructor, so a saved name that no longer matches a handler fails the same lookup
            /// check as a bad name in code.
            /// </summary>
            public override PrimativeMethodSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new PrimativeMethodSyntax(serializer.Read<string>("Op"));
            }

            /// <summary>
            /// Writes only _op under the "Op" key. DeserializeConstructor reads that same key back,
            /// so the two key strings must stay identical.
            /// </summary>
            public override void SerializeConstructor(PrimativeMethodSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Op", value._op);
            }
        }

    }
}
