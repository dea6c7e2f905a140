/*
 * Button component listed in the component menu; enabling only runs the selectable's base
 * behaviour.
 */
namespace ModestTree.Dalrelor
{
    [UnityEngine.AddComponentMenu("MGUI/Button", 30)]
    public class MgButton : MgSelectable
    {
        protected override void OnEnable()
        {
            base.OnEnable();
        }
    }
}
