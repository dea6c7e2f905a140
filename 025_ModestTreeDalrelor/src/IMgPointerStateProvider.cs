using UnityEngine.EventSystems;

#if UNITY_EDITOR
using UnityEditor.Callbacks;
#endif


namespace ModestTree.Dalrelor
{
    public interface IMgPointerStateProvider
    {
        MgPointerState GetPointerState();
    }
}
