/*
 * Holds one IUiFactory for each generic control kind, each set by property injection from the
 * binding named by the Id in its Inject attribute. The class itself never assigns them.
 */
using Zenject;

namespace ModestTree.Util
{
    public class UiGenericControlFactory
    {
        [Inject(Id = "VerticalLayoutGroup")]
        public IUiFactory VerticalLayoutGroup
        {
            get; private set;
        }

        [Inject(Id = "Button")]
        public IUiFactory Button
        {
            get; private set;
        }

        [Inject(Id = "Text")]
        public IUiFactory Text
        {
            get; private set;
        }

        [Inject(Id = "List")]
        public IUiFactory List
        {
            get; private set;
        }

        [Inject(Id = "ScrollPanel")]
        public IUiFactory ScrollPanel
        {
            get; private set;
        }

        /// <summary>
        /// The property name and Id differ here: TreeList is filled from the binding with Id Tree.
        /// </summary>
        [Inject(Id = "Tree")]
        public IUiFactory TreeList
        {
            get; private set;
        }

        [Inject(Id = "InputField")]
        public IUiFactory InputField
        {
            get; private set;
        }

        [Inject(Id = "Dropdown")]
        public IUiFactory Dropdown
        {
            get; private set;
        }
    }
}
