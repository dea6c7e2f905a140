using System;
using System.Linq;

namespace ModestTree.Mellevo
{
    // IEditPropertys update recursively from the top level.  This class allows
    // you to move part of the tree around, or to break off part of the tree to
    // be edited externally
    public interface IEditPropertyPopulator
    {
        /// <summary>
        /// Called for each property to attach its edit hints before its children are spawned.
        /// </summary>
        void AddHints(EditProperty property);

        // Dynamically add/remove children when the property is expanded/collapsed
        // normally will just add Properties based on the Value field (if its a complex object)
        // You can override this behaviour by adding the EditHintKeys.PropertyProvider to the Hints and mapping the property id to
        // an IPropertyProvider, which you can just add via the container
        void SpawnChildProperties(EditProperty parent);
    }
}
