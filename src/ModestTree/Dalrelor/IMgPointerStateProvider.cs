using UnityEngine.EventSystems;

#if UNITY_EDITOR
#endif


namespace ModestTree.Dalrelor
{
    public interface IMgPointerStateProvider
    {
        MgPointerState GetPointerState();
    }
}
