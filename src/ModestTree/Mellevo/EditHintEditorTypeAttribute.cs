/*
 * Yields an "EditorType" hint whose value is the given Type. It applies once to a property or
 * field.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintEditorTypeAttribute : EditHintAttributeBase
    {
        readonly Type _editorType;

        public EditHintEditorTypeAttribute(System.Type editorType)
        {
            _editorType = editorType;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("EditorType", _editorType);
        }
    }
}
