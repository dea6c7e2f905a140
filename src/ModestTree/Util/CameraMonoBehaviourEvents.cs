/*
 * Routes a camera's pre-cull, pre-render and post-render callbacks to both a UniRx stream and a C#
 * event, pushing the stream first each time. It also keeps a list of image effects sorted by
 * priority. When the platform supports image effects, it hooks an OnRenderImageHandler on the same
 * object so each frame's source image passes through every effect in order before reaching the
 * destination. Effects are added with AddImageEffect and removed by instance with
 * RemoveImageEffect.
 */
using ModestTree;
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Util
{
    // NOTE: This script must be attached to the camera so that the Camera's events get routed correctly
    public class CameraMonoBehaviourEvents : MonoBehaviour
    {
        /// <summary>
        /// Each event starts with an empty delegate, so invoking it with no subscribers does not
        /// throw.
        /// </summary>
        public event Action AfterRender = delegate { };
        public event Action BeforeRender = delegate { };
        public event Action BeforeCull = delegate { };

        readonly Subject _afterRenderStream = new Subject();
        readonly Subject _beforeRenderStream = new Subject();
        readonly Subject _beforeCullStream = new Subject();

        /// <summary>
        /// Kept in ascending Priority order; index 0 is applied to the camera image first.
        /// </summary>
        readonly List<EffectInfo> _effects = new List<EffectInfo>();

        OnRenderImageHandler _onRenderImageHandler;

        public IObservableRx<Unit> AfterRenderStream
        {
            get
            {
                return _afterRenderStream;
            }
        }

        public IObservableRx<Unit> BeforeRenderStream
        {
            get
            {
                return _beforeRenderStream;
            }
        }

        public IObservableRx<Unit> BeforeCullStream
        {
            get
            {
                return _beforeCullStream;
            }
        }

        public void AddImageEffect(ICameraImageEffect effect, int priority = 0)
        {
            var newEffect = new EffectInfo(priority, effect);

            // Inserts before the first strictly higher priority, so equal priorities keep
            // insertion order: with priorities 0, 5, 5, 10, a new 5 lands at index 3, after the
            // existing fives.
            for (int i = 0; i < _effects.Count; i++)
            {
                if (_effects[i].Priority > priority)
                {
                    _effects.Insert(i, newEffect);
                    return;
                }
            }

            _effects.Add(newEffect);
        }

        public void RemoveImageEffect(ICameraImageEffect effect)
        {
            // Single throws unless exactly one entry holds this effect, so removing an effect
            // twice, or one never added, fails here.
            var info = _effects.Where(x => x.Effect == effect).Single();

            _effects.RemoveWithConfirm(info);
        }

        public void OnPostRender()
        {
            _afterRenderStream.OnNext();
            AfterRender();
        }

        public void OnPreRender()
        {
            _beforeRenderStream.OnNext();
            BeforeRender();
        }

        public void OnPreCull()
        {
            _beforeCullStream.OnNext();
            BeforeCull();
        }

        public void Awake()
        {
            _onRenderImageHandler = gameObject.GetOrAddComp<OnRenderImageHandler>();

            // When image effects are unsupported, the handler is destroyed and left null, so
            // OnRenderImageCallback is never subscribed and no effects run.
            if (SystemInfo.supportsImageEffects)
            {
                _onRenderImageHandler.RenderImage += OnRenderImageCallback;
            }
            else
            {
                Log.Warn("Image effects not supported");
                Destroy(_onRenderImageHandler);
                _onRenderImageHandler = null;
            }
        }

        public void OnRenderImageCallback(RenderTexture source, RenderTexture destination)
        {
            // With no effects the image is copied through unchanged, so the destination is still
            // written.
            if (_effects.Count == 0)
            {
                Graphics.Blit(source, destination);
                return;
            }

            RenderTexture curSource = source;
            RenderTexture curDestination = null;

            // Each effect except the last writes into a new temporary texture sized like the
            // source, which becomes the next input, and the previous temporary is released once
            // consumed. With three effects, A writes source to T1, B writes T1 to T2 and frees T1,
            // and C writes T2 to destination and frees T2.
            for (int i = 0; i < _effects.Count; i++)
            {
                ICameraImageEffect effect = _effects[i].Effect;

                if (i == _effects.Count - 1)
                {
                    // Last effect
                    effect.ApplyImageEffect(curSource, destination);

                    if (curDestination != null)
                    {
                        RenderTexture.ReleaseTemporary(curDestination);
                        curDestination = null;
                    }
                }
                else
                {
                    var newDestination = RenderTexture.GetTemporary(source.width, source.height, source.depth, source.format);
                    Debug.Log("newDestination: " + newDestination.name);
                    effect.ApplyImageEffect(curSource, newDestination);

                    if (curDestination != null)
                    {
                        RenderTexture.ReleaseTemporary(curDestination);
                    }

                    curDestination = newDestination;
                    curSource = newDestination;
                }
            }

            // The last iteration has released every temporary, which this checks.
            Assert.IsNull(curDestination);
        }

        class EffectInfo
        {
            public readonly int Priority;
            public readonly ICameraImageEffect Effect;

            public EffectInfo(int priority, ICameraImageEffect effect)
            {
                Priority = priority;
                Effect = effect;
            }
        }
    }
}
