using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// No constructor arguments; always yields the same single hint.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintRevertValueAttribute : EditHintAttributeBase
    {
        public EditHintRevertValueAttribute()
        {
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            // Spawns a flag hint named "Revert" with a null value.
            yield return EditHint.Pool.Spawn("Revert");
        }
    }
}
