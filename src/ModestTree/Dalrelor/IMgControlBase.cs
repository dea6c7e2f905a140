/*
 * Narrows Impl to MgControlImpl, and the default interface member maps the base Impl onto it.
 */
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    public interface IMgControlBase : IMgElementBase
    {
        new MgControlImpl Impl
        {
            get;
        }

        MgElementImpl IMgElementBase.Impl => Impl;

        IMgControlEvents Events
        {
            get;
        }
    }
}
