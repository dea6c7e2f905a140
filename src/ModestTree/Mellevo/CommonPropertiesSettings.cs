/*
 * Holds serializable layout values: label width percent, minimum label width and indent jump.
 */
using System;
using ModestTree;

namespace ModestTree.Mellevo
{
    [Serializable]
    public class CommonPropertiesSettings
    {
        public float LabelWidthPercent = .3f;
        public float LabelMinWidth = 300;
        public float IndentJump = 20;
    }
}
