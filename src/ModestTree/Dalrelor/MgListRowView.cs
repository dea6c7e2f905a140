using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Binds prefab children by tag; Label, Icon and RowSelected may be missing from the prefab.
    /// </summary>
    public class MgListRowView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        [UiTag("txt_label", IsOptional = true)]
        public MgText Label;

        [UiTag(IsOptional = true)]
        public MgImage Icon;

        [UiTag(IsOptional = true)]
        public UnityEngine.UI.Graphic RowSelected;

        /// <summary>
        /// The view of type T on the row's own object, e.g. a row prefab's own view class.
        /// </summary>
        public T GetView<T>() where T : UiView
        {
            return GetView<T>(gameObject);
        }

        /// <summary>
        /// An item of the row by its tag: the component T on the row's child object of that name
        /// (any depth, the case ignored); null when there is none.
        /// </summary>
        public T GetItem<T>(string tag) where T : class
        {
            foreach (var child in GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                if (string.Equals(child.name, tag, System.StringComparison.OrdinalIgnoreCase))
                {
                    return child.GetComponent<T>();
                }
            }

            return null;
        }
    }
}
