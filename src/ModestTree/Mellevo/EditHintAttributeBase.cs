/*
 * Base for attributes that produce pooled hints through SpawnHints.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    public abstract class EditHintAttributeBase : Attribute
    {
        public abstract IEnumerable<EditHint> SpawnHints();
    }
}
