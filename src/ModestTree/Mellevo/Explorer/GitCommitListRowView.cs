/*
 * Pairs a type image and text for one entry in a commit's list with three sprites that no code in
 * this class chooses between.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    // A changed file
    public class GitCommitListRowView : UiView
    {
        public MgImage ChangeTypeImage;
        public MgText ChangeText;

        public Sprite EditTypeSprite;
        public Sprite AddTypeSprite;
        public Sprite DeleteTypeSprite;
    }
}
