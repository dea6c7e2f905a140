/*
 * Runs a script method synchronously from host code. Each call builds a fresh VM on the given fork
 * and pushes the instance (for non-static methods) and the arguments. It then evaluates the
 * invoker; if a call is still in progress, it continues the VM once and requires it to complete.
 * CreateDelegate binds one of the AsFuncN or AsActionN helpers, so host code can call the script
 * method as an ordinary Action or Func.
 */
using System;
using System.Linq;
using System.Reflection;
using ModestTree;

namespace ModestTree.Teak.Engine
{
    public class TeakImmediateThread
    {
        readonly TeakRuntime _runtime;
        readonly TeakFork _fork;
        readonly SymbolInfo _method;
        readonly TeakSyntax _invoker;
        readonly Object _instance;

        public TeakImmediateThread(TeakRuntime runtime, TeakFork fork, SymbolInfo method, TeakSyntax invoker, Object instance)
        {
            _runtime = runtime;
            _fork = fork;
            _method = method;
            _invoker = invoker;
            _instance = instance;
        }

        /// <summary>
        /// Chooses the helper by the script method's parameter count, not the delegate's. It then
        /// closes the helper's generics over the delegate's parameter types, plus the return type
        /// for a Func. Example: Func&lt;int, string&gt; over a one-parameter method binds
        /// AsFunc1&lt;int, string&gt;. If the two counts differ, this throws.
        /// </summary>
        public Delegate CreateDelegate(Type delegateType)
        {
            MethodInfo createMethod;
            var invokeMethod = delegateType.GetMethod("Invoke");
            var pinfos = invokeMethod.GetParameters();

            if (invokeMethod.ReturnType == typeof(void))
            {
                createMethod = typeof(TeakImmediateThread).GetMethod("AsAction" + _method.ParameterCount);
                // AsAction0 is not generic, so it is closed over types only when the delegate has
                // parameters.
                if (pinfos.Length > 0)
                {
                    var types = pinfos.Select(cur => cur.ParameterType).ToArray();
                    createMethod = createMethod.MakeGenericMethod(types);
                }
            }
            else
            {
                createMethod = typeof(TeakImmediateThread).GetMethod("AsFunc" + _method.ParameterCount);
                var types = pinfos.Select(cur => cur.ParameterType).Append(invokeMethod.ReturnType).ToArray();
                createMethod = createMethod.MakeGenericMethod(types);
            }

            // Binds the helper to this instance. The final true makes a mismatched signature throw
            // instead of returning null.
            return Delegate.CreateDelegate(delegateType, this, createMethod, true);
        }

        public TRet AsFunc0<TRet>()
        {
            // Here null is passed as the params array itself, not as one null argument.
            return (TRet)ExecuteValue(null);
        }

        public TRet AsFunc1<T1, TRet>(T1 t1)
        {
            return (TRet)ExecuteValue(t1);
        }

        public TRet AsFunc2<T1, T2, TRet>(T1 t1, T2 t2)
        {
            return (TRet)ExecuteValue(t1, t2);
        }

        public TRet AsFunc3<T1, T2, T3, TRet>(T1 t1, T2 t2, T3 t3)
        {
            return (TRet)ExecuteValue(t1, t2, t3);
        }

        public TRet AsFunc4<T1, T2, T3, T4, TRet>(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            return (TRet)ExecuteValue(t1, t2, t3, t4);
        }

        public void AsAction0()
        {
            ExecuteVoid(null);
        }

        public void AsAction1<T1>(T1 t1)
        {
            ExecuteVoid(t1);
        }

        public void AsAction2<T1, T2>(T1 t1, T2 t2)
        {
            ExecuteVoid(t1, t2);
        }

        public void AsAction3<T1, T2, T3>(T1 t1, T2 t2, T3 t3)
        {
            ExecuteVoid(t1, t2, t3);
        }

        public void AsAction4<T1, T2, T3, T4>(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            ExecuteVoid(t1, t2, t3, t4);
        }

        public object Execute(params object[] parameters)
        {
            var returnType = _method.GetReturnType();

            // The script method's declared return type chooses the void or the value path; a void
            // method returns null.
            if (returnType.SymbolClass == SymbolClasses.Void)
            {
                ExecuteVoid(parameters);
                return null;
            }

            return ExecuteValue(parameters);
        }

        public void ExecuteVoid(params object[] parameters)
        {
            var vm = new TeakVm(_runtime, _fork, null);
            vm.Reset();
            if (!_method.IsStatic)
            {
                vm.Push(_instance);
            }
            vm.PushParam(parameters);
            _invoker.Evaluate(vm);
            // A call depth of zero means the invoker finished inline, so there is nothing to
            // continue and the evaluation stack must be empty.
            if (vm.CallDepth == 0)
            {
                Assert.That(vm.EvalCount == 0, "found {0}={1} but expected 0 for void method", "EvalCount", vm.EvalCount);
                return;
            }
            // Otherwise a single Continue must run the method to completion. A yield, block or any
            // other stop throws, because a host callback cannot wait.
            vm.Continue();
            if (vm.State == TeakVm.States.Complete)
            {
                Assert.That(vm.CallDepth == 0 && vm.EvalCount == 0,
                    string.Format("found {0}={1}, {2}={3} ", "CallDepth", vm.CallDepth, "EvalCount", vm.EvalCount) +
                    "but expected 0 for both for void method when completed");
                return;
            }
            throw Assert.CreateException("vm state {0} not valid within a system callback", vm.State);
        }

        public object ExecuteValue(params object[] parameters)
        {
            var vm = new TeakVm(_runtime, _fork, null);
            vm.Reset();
            if (!_method.IsStatic)
            {
                vm.Push(_instance);
            }
            vm.PushParam(parameters);
            _invoker.Evaluate(vm);
            if (vm.CallDepth == 0)
            {
                // A value call must leave exactly one item on the stack, which becomes the result.
                // The same check is repeated after Continue below.
                Assert.That(vm.EvalCount == 1, "found {0}={1} but expected 1 for value", "EvalCount", vm.EvalCount);
                return vm.PopSingle();
            }
            vm.Continue();
            if (vm.State == TeakVm.States.Complete)
            {
                Assert.That(vm.CallDepth == 0 && vm.EvalCount == 1,
                    string.Format("found {0}={1}, {2}={3} ", "CallDepth", vm.CallDepth, "EvalCount", vm.EvalCount) +
                    "but expected 0 and 1 after completion");
                return vm.PopSingle();
            }
            throw Assert.CreateException("vm state {0} not valid within a system callback", vm.State);
        }
    }
}
