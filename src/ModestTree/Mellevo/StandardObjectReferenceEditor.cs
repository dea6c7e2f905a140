/*
 * Object reference editor that accepts dragged objects whose type fits the context's value type,
 * and formats the current reference as text.
 */
using System;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class StandardObjectReferenceEditor : ObjectReferenceEditor
    {
        EditProperty _property;

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            // Kept for the overrides below and cleared on despawn.
            _property = property;
            base.OnSpawned(property, parent);
        }

        protected override bool ValidateAndExtractDragData(object dragData, out object newContextValue)
        {
            // A null drag is rejected. An object of the value type or a type derived from it is
            // accepted as the new context value.
            if (dragData != null && dragData.GetType().DerivesFromOrEqual(_property.Context.ValueType))
            {
                newContextValue = dragData;
                return true;
            }

            newContextValue = null;
            return false;
        }

        /// <summary>
        /// Shows "-" when the value is unreadable. A null reference shows the unset text if one is
        /// set, otherwise "None"; any other value uses ToString.
        /// </summary>
        protected override string FormatContextValue()
        {
            if (!_property.Context.CanGetValue)
            {
                return "-";
            }

            if (_property.Context.Value == null)
            {
                if (!string.IsNullOrEmpty(_unsetText))
                {
                    return _unsetText;
                }

                return "None";
            }

            return _property.Context.Value.ToString();
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            _property = null;
            base.OnDespawned(inactiveParent);
        }
    }
}
