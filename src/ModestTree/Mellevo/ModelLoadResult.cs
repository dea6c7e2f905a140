/*
 * Holds a loaded model's root object with its interactive transforms, materials and animation
 * clips.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ModelLoadResult
    {
        public GameObject RootObject;
        public Transform[] InteractiveTransforms;
        public Material[] Materials;
        public AnimationClip[] Animations;
    }
}
