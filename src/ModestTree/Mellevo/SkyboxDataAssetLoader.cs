/*
 * Builds a skybox from an XML description. OnXmlLoaded picks the palette or panoramic path by
 * skybox type, and a panoramic source is resolved to an image or a 360 video entry. Each path
 * makes a material and then renders a reflection cubemap through a temporary camera. The texture,
 * video player object, sub-asset key and URL are kept in fields so UnloadImpl can release them.
 * _subAssetKey must be set before the image or video helpers run, because they read it instead of
 * taking a key. A texture that fails to load is replaced by the injected error texture, and the
 * load carries on.
 */
using ModestTree.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.Video;
using Zenject;

namespace ModestTree.Mellevo
{
    public class SkyboxDataAssetLoader : XmlAssetLoader<ElvaZo, SkyboxData>
    {
        Settings _settings;
        GameObject _playerObject;
        SkyboxData _skyboxData;
        /// <summary>
        /// This is the key of the image or video the skybox is built from; the palette and
        /// panoramic paths set it, and GetPanoramicImageSkybox and GetPanoramicVideoSkybox read it.
        /// </summary>
        Guid _subAssetKey;

        /// <summary>
        /// This is the shared placeholder bound by the installer; because LoadTexture returns it on
        /// failure, _texture may hold it.
        /// </summary>
        [Inject(Id = "ErrorTexture")]
        Texture2D _errorTexture;
        Texture2D _texture;
        string _videoUrl;

        [Inject]
        void InjectSkyboxDataLoader(Settings settings)
        {
            _settings = settings;
        }

        protected override bool IsCompatableWithImpl(Type type)
        {
            return type.IsAssignableFrom(typeof(SkyboxData));
        }

        protected override void UnloadImpl()
        {
            // The error texture is shared, so the texture is destroyed only when this loader
            // created it; passing true to DestroyImmediate also permits destroying assets.
            if (_texture != null && _texture != _errorTexture)
            {
                UnityEngine.Object.DestroyImmediate(_texture, true);
            }

            if (_playerObject != null)
            {
                // The player object was marked DontDestroyOnLoad, so it persists across scene
                // loads until it is destroyed here.
                UnityEngine.Object.Destroy(_playerObject);
            }

            _subAssetKey = Guid.Empty;
            _playerObject = null;
            _videoUrl = null;
            _texture = null;

            _skyboxData?.Dispose();
            base.UnloadImpl();
        }

        protected override async Task<SkyboxData> OnXmlLoaded(ElvaZo skybox, CancellationToken cancelToken)
        {
            // Any skybox type other than Panoramic or Palette throws.
            switch (skybox.SkyboxType)
            {
                case ElvaZo.SkyboxTypes.Panoramic:
                    _skyboxData = await GetPanoramicSkybox(skybox, cancelToken);
                    break;
                case ElvaZo.SkyboxTypes.Palette:
                    _skyboxData = await GetPaletteSkybox(skybox, cancelToken);
                    break;
                default:
                    throw Assert.CreateException("Skybox type '{0}' not supported.", skybox.SkyboxType);
            }

            return _skyboxData;
        }

        async Task<SkyboxData> GetPaletteSkybox(ElvaZo skybox, CancellationToken cancelToken)
        {
            // The palette's source image key is used directly, with no entry lookup, unlike the
            // panoramic source.
            _subAssetKey = skybox.PaletteSettings.SourceImage;
            _texture = await LoadTexture(_subAssetKey, cancelToken);

            var skyboxMaterial = SkyboxUtil.GeneratePaletteMaterial(
                skybox.DisplayName,
                _texture,
                skybox.PaletteSettings.UvOffset,
                skybox.PaletteSettings.UvScale,
                skybox.PaletteSettings.Angle);

            var reflection = await GenerateReflection(skyboxMaterial, cancelToken);

            return new SkyboxData()
            {
                Name = skybox.DisplayName,
                SourceId = Request.RequestedEntry.Key,
                SkyboxMaterial = skyboxMaterial,
                SkyboxReflection = reflection
            };
        }

        async Task<SkyboxData> GetPanoramicSkybox(ElvaZo skybox, CancellationToken cancelToken)
        {
            // A source asset that does not resolve to an entry is read directly as an image, as
            // the palette's source image is.
            var entry = await ResolveSourceAsset(skybox.PanoramicSettings.SourceAsset, cancelToken);
            if (entry == null)
            {
                //Source is probably legacy panoramic settings
                _subAssetKey = skybox.PanoramicSettings.SourceAsset;
                return await GetPanoramicImageSkybox(skybox, cancelToken);
            }

            _subAssetKey = entry.Key;
            // Image and ThreeSixtyImage both take the image path; only ThreeSixtyVideo builds a
            // video skybox, and any other file type throws.
            switch (entry.FileType)
            {
                case MtFileTypes.Image:
                case MtFileTypes.ThreeSixtyImage:
                    return await GetPanoramicImageSkybox(skybox, cancelToken);
                case MtFileTypes.ThreeSixtyVideo:
                    return await GetPanoramicVideoSkybox(skybox, cancelToken);
                default:
                    throw Assert.CreateException("File type '{0}' not supported for panoramic skyboxes.", entry.FileType);
            }
        }

        async Task<SkyboxData> GetPanoramicImageSkybox(ElvaZo skybox, CancellationToken cancelToken)
        {
            _texture = await LoadTexture(_subAssetKey, cancelToken);
            // The first variant whose mapping and layout both equal the skybox's settings supplies
            // the base material; when none matches, null is passed in its place.
            var variant = _settings.SkyboxVarients.FirstOrDefault(x => x.Mapping == skybox.PanoramicSettings.Mapping
                && x.Layout == skybox.PanoramicSettings.Layout);

            Material skyboxMaterial;
            if (variant != null)
            {
                skyboxMaterial = SkyboxUtil.GeneratePanoramicMaterial(
                    skybox.DisplayName,
                    _texture,
                    variant.Material,
                    skybox.PanoramicSettings.ColorTint,
                    skybox.PanoramicSettings.Exposure,
                    skybox.PanoramicSettings.Rotation);
            }
            else
            {
                skyboxMaterial = SkyboxUtil.GeneratePanoramicMaterial(
                    skybox.DisplayName,
                    _texture,
                    null,
                    skybox.PanoramicSettings.ColorTint,
                    skybox.PanoramicSettings.Exposure,
                    skybox.PanoramicSettings.Rotation);
            }

            var reflection = await GenerateReflection(skyboxMaterial, cancelToken);

            return new SkyboxData()
            {
                Name = skybox.DisplayName,
                SourceId = Request.RequestedEntry.Key,
                SkyboxMaterial = skyboxMaterial,
                SkyboxReflection = reflection
            };
        }

        async Task<SkyboxData> GetPanoramicVideoSkybox(ElvaZo skybox, CancellationToken cancelToken)
        {
            _videoUrl = await Request.GetUrl(_subAssetKey, cancelToken);
            if (!UnityPlatformHelper.IsIos && _videoUrl.StartsWith("file://"))
            {
                _videoUrl = _videoUrl.Substring("file://".Length);
            }
            _videoUrl = UrlUtil.UnescapeUrl(_videoUrl);

            //Video player must live in a gameobject that survives scene loads
            _playerObject = new GameObject("SkyboxVideoPlayer");
            UnityEngine.Object.DontDestroyOnLoad(_playerObject);

            //Prepare the video
            var videoPlayer = _playerObject.AddComponent<VideoPlayer>();
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
            videoPlayer.isLooping = true;
            videoPlayer.EnableAudioTrack(0, true);
            videoPlayer.url = _videoUrl;
            videoPlayer.Prepare();

            // This polls once per frame until the player is prepared and checks for cancellation
            // on each pass; the player's texture is read only after preparation ends.
            while (!videoPlayer.isPrepared)
            {
                cancelToken.ThrowIfCancellationRequested();

                await Awaiters.NextFrame;
            }

            var skyboxMaterial = SkyboxUtil.GeneratePanoramicMaterial(
                skybox.DisplayName,
                videoPlayer.texture,
                _settings.SkyboxVideoMaterial,
                skybox.PanoramicSettings.ColorTint,
                skybox.PanoramicSettings.Exposure,
                skybox.PanoramicSettings.Rotation);

            // The player runs only while the reflection is captured, and it is left paused in the
            // returned data.
            videoPlayer.Play();
            var reflection = await GenerateReflection(skyboxMaterial, cancelToken);
            videoPlayer.Pause();

            return new SkyboxData()
            {
                Name = skybox.DisplayName,
                SourceId = Request.RequestedEntry.Key,
                SkyboxMaterial = skyboxMaterial,
                SkyboxReflection = reflection,
                Player = videoPlayer
            };
        }

        async Task<Cubemap> GenerateReflection(Material material, CancellationToken cancelToken)
        {
            GameObject cameraObj = null;
            Camera camera = null;
            Skybox skybox = null;

            // A fresh instance of the configured camera prefab is made for each reflection; it
            // must carry both Camera and Skybox components, since both are read from it.
            cameraObj = UnityEngine.Object.Instantiate(_settings.SkyboxCamera);
            camera = cameraObj.GetComponent<Camera>();
            skybox = cameraObj.GetComponent<Skybox>();
            cameraObj.SetActive(true);
            skybox.material = material;

            //Wait briefly for HDR to propagate the changes
            await Awaiters.SecondsRealtime(.1f);

            cancelToken.ThrowIfCancellationRequested();

            // The cubemap is 512 pixels per face, in RGBA32, with mipmaps.
            var cubemap = new Cubemap(512, TextureFormat.RGBA32, true);

            // If the render fails, the cubemap is destroyed and null becomes the skybox's
            // reflection.
            if (!camera.RenderToCubemap(cubemap))
            {
                UnityEngine.Object.Destroy(cubemap);
                return null;
            }

            skybox.material = null;
            camera.targetTexture = null;
            cameraObj.SetActive(false);
            UnityEngine.Object.Destroy(cameraObj);

            return cubemap;
        }

        /// <summary>
        /// The request throws for a key with no entry; that is read as null here.
        /// </summary>
        async Task<FileManifestEntry> ResolveSourceAsset(Guid assetKey, CancellationToken cancelToken)
        {
            try
            {
                return await Request.ResolveEntry(assetKey, cancelToken);
            }
            catch (FileIoException)
            {
                return null;
            }
        }

        async Task<Texture2D> LoadTexture(Guid assetKey, CancellationToken cancelToken)
        {
            try
            {
                var bytes = await Request.ReadBytes(assetKey, cancelToken);
                cancelToken.ThrowIfCancellationRequested();

                // LoadImage decodes the bytes and resizes this 0x0 texture to the image's
                // dimensions.
                var texture2D = new Texture2D(0, 0, TextureFormat.RGBA32, false);
                texture2D.LoadImage(bytes);
                return texture2D;
            }
            catch (Exception e)
            {
                Log.ErrorException("Skybox texture {0} failed to load".Fmt(assetKey), e);
                // Any failure is logged and replaced by the shared error texture, including the
                // OperationCanceledException thrown above, so the skybox still builds with the
                // placeholder.
                return _errorTexture;
            }
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// GenerateReflection instantiates this prefab and reads its Camera and Skybox
            /// components.
            /// </summary>
            public GameObject SkyboxCamera;
            public VideoPlayer VideoPlayer;
            public Material SkyboxVideoMaterial;
            public List<SkyboxVarients> SkyboxVarients;
            public float CornerStrength = 1;
            public int Resolution = 512;
        }
    }
}
