/*
 * Decodes image bytes into a texture, wraps the whole texture in a centred Sprite, and returns
 * that one sprite for every instance. A configured sprite serves as the loading placeholder, and
 * unloading destroys both the sprite and its texture.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace ModestTree.Mellevo
{
    public class SpriteAssetLoader : FileLoaderBase<Sprite>
    {

        [System.Serializable]
        public class Settings
        {
            public Sprite LoadingTexture;
        }

        private readonly Settings _settings;
        private Sprite _cachedValue;
        private Texture2D _cachedTexture;

        public SpriteAssetLoader(Settings settings)
        { 
            _settings = settings;
        }

        protected override Sprite LoadingValue
        {
            get
            {
                return _settings.LoadingTexture;
            }
        }

        protected override async Task LoadImpl(System.Guid referenceKey, CancellationToken cancel)
        {
            var imageData = await Request.ReadBytes(referenceKey, cancel);
            // The 0x0 size is only a starting point; LoadImage replaces the texture's size and
            // contents with those of the decoded image.
            _cachedTexture = new Texture2D(0, 0);
            _cachedTexture.LoadImage(imageData);
            _cachedTexture.wrapMode = TextureWrapMode.Clamp;
            // The rect covers the full decoded texture and the pivot (0.5, 0.5) is its centre, so
            // a 64x32 image gives a 64x32 sprite pivoted at pixel (32, 16).
            _cachedValue = Sprite.Create(
                _cachedTexture,
                new Rect(0.0f, 0.0f, _cachedTexture.width, _cachedTexture.height),
                new Vector2(0.5f, 0.5f));
        }

        protected override void UnloadImpl()
        {
            if (_cachedValue != null)
            {
                Object.Destroy(_cachedValue);
                Object.Destroy(_cachedTexture);
                _cachedValue = null;
                _cachedTexture = null;
            }
        }

        protected override Task<Sprite> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }

        protected override void ReturnInstanceImpl(Sprite instance)
        {

        }
    }
}
