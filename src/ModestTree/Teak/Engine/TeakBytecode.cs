/*
 * Builds the op list for one symbol's body. Callers bracket emission with BeginCodegen and
 * CompleteCodegen, append ops as delegates through EmitOp, and pin labels to the current address.
 * _nextAddress counts emitted ops, so each op's address is its index in Operations. Source, unwind
 * and procedure entries are pushed and popped against that address, so the address-based lookups
 * can later answer for a given op. Symbol references are decoded against the template table fixed
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ModestTree;
using ModestTree.Util;
using ModestTree.Mellevo;
using Op = ModestTree.Teak.Engine.TeakVm.Op;

namespace ModestTree.Teak.Engine
{
    public class TeakBytecode
    {
        readonly TeakRuntime _runtime;
        readonly SymbolInfo _builtSymbol;
        readonly SymbolInfo[] _templateTable;
        readonly string _debugString;
        
        /// <summary>
        /// Address the next emitted op will receive. It stays equal to _opLogic.Count, because
        /// BeginCodegen resets both and EmitOp advances both together.
        /// </summary>
        int _nextAddress;

        // all labels including closed ones.
        readonly List<TeakLabel> _allLabels = new List<TeakLabel>();

        // open scoped labels
        readonly List<TeakLabel> _openLabels = new List<TeakLabel>();
            
        // labels made available to the lazy label lookup.
        readonly List<TeakLabel> _lazyLabels = new List<TeakLabel>();

        /// <summary>
        /// Sources pushed and popped at emit addresses; GetSourceAt queries this table by address.
        /// </summary>
        readonly JumpTable<ISource> _sourceStack =
            new JumpTable<ISource>();

        readonly JumpTable<TeakLabel> _unwindStack =
            new JumpTable<TeakLabel>();

        readonly JumpTable<TeakLabel> _enterProcedureTable =
            new JumpTable<TeakLabel>();

        readonly JumpTable<TeakLabel> _exitProcedureTable =
            new JumpTable<TeakLabel>();

        // the syntax we're currently emitting,
        // e.g. condition syntax of loop statement.
        readonly Stack<TeakSyntax> _codegenStack =
            new Stack<TeakSyntax>();

        /// <summary>
        /// Ops in emit order; an op's index here is its address.
        /// </summary>
        readonly List<Op> _opLogic =
            new List<Op>();

        /// <summary>
        /// Takes the template table from the symbol's InheritableTemplateTable, so symbol must not
        /// be null. The second constructor lets the caller pass a different table.
        /// </summary>
        public TeakBytecode(
            TeakRuntime runtime,
            SymbolInfo symbol,
            string debugString)
        {
            _runtime = runtime;
            _builtSymbol = symbol;
            _templateTable = symbol.InheritableTemplateTable;
            _debugString = debugString;
        }
        
        public TeakBytecode(
            TeakRuntime runtime,
            SymbolInfo symbol,
            SymbolInfo[] templateTable,
            string debugString)
        {
            _runtime = runtime;
            _builtSymbol = symbol;
            _templateTable = templateTable;
            _debugString = debugString;
        }
        
        public TeakRuntime Runtime
        {
            get { return _runtime; }
        }

        public SymbolInfo BuiltSymbol
        {
            get { return _builtSymbol; }
        }

        public List<Op> Operations
        {
            get { return _opLogic; }
        }
        
        /// <summary>
        /// Stack.Peek throws InvalidOperationException when the stack is empty, so this is only
        /// valid between PushCodegen and its matching PopCodegen.
        /// </summary>
        public TeakSyntax Codegen
        {
            get
            {
                return _codegenStack.Peek();
            }
        }
        
        /// <summary>
        /// Clears every table and sets the address back to zero, so one instance can emit more than
        /// once; ops from an earlier run are discarded.
        /// </summary>
        public void BeginCodegen()
        {
            _allLabels.Clear();
            _openLabels.Clear();
            _lazyLabels.Clear();
            _sourceStack.Clear();
            _unwindStack.Clear();
            _enterProcedureTable.Clear();
            _exitProcedureTable.Clear();
            _codegenStack.Clear();
            _opLogic.Clear();

            _nextAddress = 0;
        }

        public void CompleteCodegen()
        {
            // guards against execution running past
            // the end of the method body.
            EmitOp(OpMethodBodyReturnCheck);
            
            // These checks run after the trailing op is emitted, so a label pinned at the end
            // address is still counted as pinned. They require every scoped label to be closed,
            // every unwind push to be popped, and every created label to be pinned.
            Assert.That(_openLabels.Count == 0,
                "open labels remaining when completing code gen");

            Assert.That(_unwindStack.StackCount == 0,
                "unwind stack not empty when completing code gen");

            foreach (var label in _allLabels)
            {
                Assert.That(label.IsPinned,
                    "unpinned label when completing code gen");
            }
        }
        
        public TeakLabel GetUnwindLabelAt(int address)
        {
            return _unwindStack.Find(address);
        }
        
        public ISource GetSourceAt(int address)
        {
            return _sourceStack.Find(address);
        }

        public void PushSource(ISource source)
        {
            // Keyed by _nextAddress, which is the address of the next op emitted, not of the last
            // one.
            _sourceStack.Push(_nextAddress, source);
        }
        
        public void PopSource()
        {
            _sourceStack.Pop(_nextAddress);
        }

        public TeakSyntax GetCodegenSyntax(
            SymbolReference reference)
        {
            // Decodes the reference against the template table, then asks the resolved symbol for
            // its syntax in this runtime.
            return Resolve(reference)
                .GetRuntimeSyntax(_runtime);
        }
        
        public void PushCodegen(
            SymbolReference reference)
        {
            var codegenSyntax =
                GetCodegenSyntax(reference);
            
            _codegenStack.Push(codegenSyntax);
        }

        public void PopCodegen()
        {
            _codegenStack.Pop();
        }
        
        ///
        /// unwind label nesting
        ///
        public void PushUnwindLabel(TeakLabel label)
        {
            _unwindStack.Push(_nextAddress, label);
        }
        
        public void PopUnwindLabel()
        {
            _unwindStack.Pop(_nextAddress);
        }
               
        ///
        /// procedure nesting
        ///
        public void PushProcedure(
            TeakLabel enter,
            TeakLabel exit)
        {
            // Enter and exit are pushed at the same address, and PopProcedure pops both, which
            // keeps the two tables paired entry for entry.
            _enterProcedureTable.Push(
                _nextAddress, enter);

            _exitProcedureTable.Push(
                _nextAddress, exit);
        }
        
        public void PopProcedure()
        {
            _enterProcedureTable.Pop(
                _nextAddress);

            _exitProcedureTable.Pop(
                _nextAddress);
        }
        
        public TeakLabel PeekEnterProcedure()
        {
            return _enterProcedureTable.Peek();
        }
        
        public TeakLabel PeekExitProcedure()
        {
            return _exitProcedureTable.Peek();
        }
        
        public TeakLabel GetEnterProcedureLabel(int address)
        {
            return _enterProcedureTable.Find(address);
        }
        
        public TeakLabel GetExitProcedureLabel(int address)
        {
            return _exitProcedureTable.Find(address);
        }

        ///
        /// codegen
        ///
        public void EmitOp(
            object instance,
            MethodInfo methodInfo)
        {
            // The static form of CreateDelegate takes no target, and the instance form binds
            // instance as the target. Either form throws ArgumentException if the method's
            // signature does not match Op.
            if (methodInfo.IsStatic)
            {
                Assert.That(instance == null,
                    "instance should be null for static method");
                
                EmitOp((Op)Delegate.CreateDelegate(
                    typeof(Op), methodInfo));
            }
            else
            {
                Assert.That(instance != null,
                    "instance should not be null for instance method");

                EmitOp((Op)Delegate.CreateDelegate(
                    typeof(Op), instance, methodInfo));
            }
        }

        public void EmitOp(Op op)
        {
            _opLogic.Add(op);
            _nextAddress++;
        }

        ///
        /// labels
        ///
        public TeakLabel MakeLocalLabel()
        {
            // A null name keeps this label out of both name lookups. It is also never added to the
            // lazy or open lists, so it can only be reached through the returned reference.
            var label = new TeakLabel(null);
            _allLabels.Add(label);
            return label;
        }

        public TeakLabel FindLazyLabel(string name)
        {
            // Searches newest-first and creates and registers the label on a miss, so asking for
            // the same name again returns the same label. For example, two calls with "loop" yield
            // one label, and CompleteCodegen then requires it to be pinned.
            for (int i = _lazyLabels.Count - 1; i >= 0; i--)
            {
                if (_lazyLabels[i].Name == name)
                {
                    return _lazyLabels[i];
                }
            }

            var label = new TeakLabel(name);
            _allLabels.Add(label);
            _lazyLabels.Add(label);
            return label;
        }

        public TeakLabel OpenScopedLabel(string name)
        {
            var label = new TeakLabel(name);
            _allLabels.Add(label);
            _openLabels.Add(label);
            return label;
        }

        public void CloseScopedLabel(TeakLabel label)
        {
            // List.Remove drops the first matching reference and returns false if none is found.
            // The assert therefore fails when a label is closed twice or was never opened here.
            Assert.That(_openLabels.Remove(label),
                "label not found in open label list");
        }

        public TeakLabel FindScopedLabel(string name)
        {
            // Searches newest-first, so an inner open label shadows an outer one with the same
            // name. If no open label matches, an exception is thrown instead of a label being
            // created.
            for (int i = _openLabels.Count - 1; i >= 0; i--)
            {
                if (_openLabels[i].Name == name)
                {
                    return _openLabels[i];
                }
            }

            throw Assert.CreateException(
                "scoped label not found");
        }

        public void PinLabel(TeakLabel label)
        {
            // Pins the label to the address of the next op, so control that reaches the label runs
            // the first op emitted after this call.
            label.Pin(_nextAddress);
        }

        ///
        /// helpers
        ///
        static void OpMethodBodyReturnCheck(
            TeakVm vm)
        {
            // Emitted last by CompleteCodegen, so control that falls off the end of the body fails
            // here.
            throw new InvalidOperationException(
                "method executed beyond its body");
        }

        public SymbolInfo[] Resolve(
            SymbolReference[] reference)
        {
            // Resolves element by element in the same order; an empty array yields an empty array.
            var decoded = new SymbolInfo[reference.Length];
                        
            for (int i = 0; i < decoded.Length; i++)
            {
                decoded[i] = Resolve(reference[i]);
            }
                        
            return decoded;
        }
        
        public SymbolInfo Resolve(
            SymbolReference reference)
        {
            return SymbolEncoder.Decode(
                _runtime, reference, _templateTable);
        }

        public override string ToString()
        {
            return _debugString;
        }
    }
}
