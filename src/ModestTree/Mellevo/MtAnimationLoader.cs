/*
 * Loads an animation stored as XML text, deserializes it into an MtAnimation and converts that
 * into a Unity AnimationClip. It then hands out that same clip for every instance until unloading
 * destroys it.
 */
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MtAnimationLoader : FileLoaderBase<AnimationClip>
    {
        private readonly SerializationManager _serializationManager;
        private AnimationClip _cachedValue;

        public MtAnimationLoader(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        protected override async Task LoadImpl(System.Guid referenceKey, CancellationToken cancel)
        {
            var xml = await Request.ReadText(referenceKey, cancel);
            cancel.ThrowIfCancellationRequested();

            // The text is read on every load, but deserialization and clip creation happen only
            // when no clip is cached.
            if (_cachedValue == null)
            {
                string id = "Animation Id: {0}".Fmt(referenceKey);
                var mtAnimation = _serializationManager.DeserializeFromXml<MtAnimation>(xml, null, id);
                _cachedValue = MtModelUtil.CreateUnityAnimation(mtAnimation);
            }
        }

        protected override void UnloadImpl()
        {
            Object.Destroy(_cachedValue);
            _cachedValue = null;
        }

        /// <summary>
        /// There is nothing to release per instance, since each instance is the shared cached clip.
        /// </summary>
        protected override void ReturnInstanceImpl(AnimationClip instance)
        {

        }

        protected override Task<AnimationClip> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }
    }
}
