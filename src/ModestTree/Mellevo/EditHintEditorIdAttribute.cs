/*
 * Yields an "EditorId" hint carrying the given string. It applies once to a property or field.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintEditorIdAttribute : EditHintAttributeBase
    {
        readonly string _editorId;

        public EditHintEditorIdAttribute(string editorId)
        {
            _editorId = editorId;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("EditorId", _editorId);
        }
    }
}
