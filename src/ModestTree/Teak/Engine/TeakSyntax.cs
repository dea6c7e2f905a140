/*
 * Abstract base for syntax nodes that emit into TeakBytecode or evaluate on a TeakVm. The enter
 * and exit hooks do nothing by default. Peek, get, set and evaluate throw NotSupportedException
 * naming the concrete type unless a subclass overrides them.
 */
using System;

namespace ModestTree.Teak.Engine
{
    public abstract class TeakSyntax
    {
        public virtual void BuildEnter(TeakBytecode sb)
        {
        }

        public virtual void BuildExit(TeakBytecode sb)
        {
        }

        public virtual void BuildPeek(TeakBytecode sb)
        {
            throw new NotSupportedException("Peek not supported by " + GetType().FullName);
        }

        public virtual void BuildGet(TeakBytecode sb)
        {
            throw new NotSupportedException("Get not supported by " + GetType().FullName);
        }

        public virtual void BuildSet(TeakBytecode sb)
        {
            throw new NotSupportedException("Set not supported by " + GetType().FullName);
        }

        public virtual void Evaluate(TeakVm vm)
        {
            throw new NotSupportedException("Evaluate not supported by " + GetType().FullName);
        }
    }
}
