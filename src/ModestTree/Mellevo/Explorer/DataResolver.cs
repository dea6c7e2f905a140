/*
 * Finds a value by looking first at local data and then up a chain of StateData parents, falling
 * back to a default. Each public entry point tries TryGetLocal, then walks Parent links starting
 * from the given state's parent, asking every ancestor through the matching TryGetFrom hook. When
 * the chain ends without a hit, the value is GetDefault() and the result is false. Subclasses
 * supply the five abstract hooks.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    // If there is no value available then it will return the defaults
    public abstract class DataResolver<TData, TValue>
    {
        protected abstract bool TryGetLocal(TData data, out TValue value);
        protected abstract bool TryGetFromSceneObject(Pid sceneObjectId, StateData state, out TValue value);
        protected abstract bool TryGetFromState(StateData state, out TValue value);
        protected abstract bool TryGetFromStateToolAction(Guid actionId, StateData state, out TValue value);
        protected abstract TValue GetDefault();

        /// <summary>
        /// The three entry points differ only in which ancestor lookup they use; true means a value
        /// was found, and false means value holds GetDefault().
        /// </summary>
        public bool GetSceneObjectValue(TData data, Pid sceneObjectId, StateData state, out TValue value)
        {
            if (TryGetLocal(data, out value))
                return true;

            return SearchSceneObjectValue(sceneObjectId, state, out value);
        }

        public bool GetStateValue(TData data, StateData state, out TValue value)
        {
            if (TryGetLocal(data, out value))
                return true;

            return SearchStateValue(state, out value);
        }

        public bool GetStateToolActionValue(TData data, Guid toolId, StateData state, out TValue value)
        {
            if (TryGetLocal(data, out value))
                return true;

            return SearchStateToolActionValue(toolId, state, out value);
        }

        /// <summary>
        /// The recursion moves up one parent per call, so its depth equals the number of ancestors
        /// and the Parent chain must end in null. For example, with C, then its parent B, then the
        /// root A, the search asks B, then A; when A's Parent is null it returns GetDefault() and
        /// false, which each caller passes up.
        /// </summary>
        bool SearchSceneObjectValue(Pid sceneObjectId, StateData state, out TValue value)
        {
            var parent = state?.Parent;

            if (parent != null)
            {
                if (TryGetFromSceneObject(sceneObjectId, parent, out value))
                    return true;

                if (SearchSceneObjectValue(sceneObjectId, parent, out value))
                    return true;
            }
            else
            {
                // Only the end of the chain, or a null state, assigns the default; a miss higher
                // up is overwritten by the value from the deeper call.
                value = GetDefault();
            }

            return false;
        }

        bool SearchStateValue(StateData state, out TValue value)
        {
            var parent = state?.Parent;

            if (parent != null)
            {
                if (TryGetFromState(parent, out value))
                    return true;

                if (SearchStateValue(parent, out value))
                    return true;
            }
            else
            {
                value = GetDefault();
            }

            return false;
        }

        bool SearchStateToolActionValue(Guid toolId, StateData state, out TValue value)
        {
            var parent = state?.Parent;

            if (parent != null)
            {
                if (TryGetFromStateToolAction(toolId, parent, out value))
                    return true;

                if (SearchStateToolActionValue(toolId, parent, out value))
                    return true;
            }
            else
            {
                value = GetDefault();
            }

            return false;
        }
    }
}
