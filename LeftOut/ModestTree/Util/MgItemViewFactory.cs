/*
 * Spawns and despawns row views of one view type from a UI prefab factory, either through a Unity
 * object pool or by creating and destroying them directly. The constructor checks that the prefab
 * carries the row component, measures one throwaway instance to learn the row size, and then turns
 * pooling on. Pooled views stay parented under the given transform and are only switched active on
 * get and inactive on release. With pooling off, each despawn destroys the view.
 */
using System;
using System.Diagnostics;
using ModestTree.Profiling;
using UnityEngine;
using UnityEngine.Pool;


namespace ModestTree.Util
{
    // A `Factory` corresponds to code that is responsible for instantiating
    // an object.
    public abstract class MgItemViewFactory<TRowView>
        where TRowView : UiView
    {
        /// <summary>
        /// Must be set before ThrowIfMissingRowComponent and InitializeSize run in the constructor,
        /// since both read it.
        /// </summary>
        private readonly IUiPrefabFactory _uiFactory;
        private readonly Transform _parent;

        /// <summary>
        /// These profiling zones are static, so each closed generic type shares one set of zones
        /// named after its row type.
        /// </summary>
        private static ZoneHandle _zoneSpawnRowView =
            new ZoneHandle($"MgItemViewFactory<{typeof(TRowView).Name}>.SpawnRowView");

        private static ZoneHandle _zoneDespawnRowView =
            new ZoneHandle($"MgItemViewFactory<{typeof(TRowView).Name}>.DespawnRowView");

        private static ZoneHandle _zoneInitializeSize =
            new ZoneHandle($"MgItemViewFactory<{typeof(TRowView).Name}>.InitializeSize");

        /// <summary>
        /// Rect size of one prefab instance, measured once; every row is taken to be this size.
        /// </summary>
        private Vector2 _size;
        private bool _useCollectionCheck;

        /// <summary>
        /// Null means pooling is off; SetPoolEnabled switches between null and a fresh pool.
        /// </summary>
        private IObjectPool<TRowView> _pool;

        public bool IsPoolEnabled => _pool != null;

        /// <summary>
        /// _parent must be assigned before any pooled view is created, because OnPoolCreate goes
        /// through CreateView, which reads it; the sizing instance is spawned with no parent, so it
        /// does not need _parent.
        /// </summary>
        public MgItemViewFactory(
            IUiPrefabFactory uiFactory,
            Transform parent)
        {
            _uiFactory = uiFactory;
            ThrowIfMissingRowComponent();
            InitializeSize();
            _parent = parent;
            SetPoolEnabled(true);
        }

        public virtual void Dispose()
        {
            DisposePool();
        }

        public TRowView SpawnRowView()
        {
            using (_zoneSpawnRowView.Auto())
            {
                TRowView view;
                if (IsPoolEnabled)
                {
                    view = _pool.Get();
                    // A pooled view must still sit directly under _parent, and this assert catches
                    // rows that callers have reparented.
                    Assert.IsEqual(_parent, GetRoot(view).parent);
                }
                else
                {
                    view = CreateView();
                }
                
                return view;
            }
        }

        public void DespawnRowView(TRowView view)
        {
            using (_zoneDespawnRowView.Auto())
            {
                if (IsPoolEnabled)
                {
                    // Releasing deactivates the view; once the pool already holds 50 idle views,
                    // further released views are destroyed instead of kept.
                    Assert.IsEqual(GetRoot(view).parent, _parent);
                    _pool.Release(view);
                }
                else
                {
                    DestroyView(view);
                }
            }
        }

        /// <summary>
        /// Turning pooling off clears the idle views, destroying them. Views already handed out are
        /// destroyed later by DespawnRowView, which then takes the non-pooled path.
        /// </summary>
        public void SetPoolEnabled(bool value)
        {
            if (value != IsPoolEnabled)
            {
                if (value)
                {
                    InitializePool();
                }
                else
                {
                    DisposePool();
                }
            }
        }
        
        public float GetRowViewWidth()
        {
            return _size.x;
        }

        public float GetRowViewHeight()
        {
            return _size.y;
        }

        private void InitializeSize()
        {
            using (_zoneInitializeSize.Auto())
            {
                // Spawned with no parent, so the measured rect comes from the prefab alone, and
                // then destroyed at once.
                var view = CreateView(null);
                var uiRect = GetRoot(view).rect;
                _size = uiRect.size;
                DestroyView(view);
            }
        }

        [Conditional("DEBUG")]
        private void SetUseCollectionCheck()
        {
            _useCollectionCheck = true;
        }

        private void InitializePool()
        {
            Assert.IsNull(_pool);
            // The collection check makes the pool reject a view released twice; 4 is the initial
            // capacity and 50 the most idle views kept.
            _pool = new ObjectPool<TRowView>(
                OnPoolCreate,
                OnPoolGet,
                OnPoolRelease,
                OnPoolDestroy,
                _useCollectionCheck,
                4,
                50);
        }
        
        private void DisposePool()
        {
            _pool?.Clear();
            _pool = null;
        }

        private TRowView CreateView()
        {
            // Unity's null comparison also treats a destroyed parent as missing, so such views
            // spawn with no parent.
            Transform parent = _parent != null ? _parent.transform : null;
            return CreateView(parent);
        }

        private TRowView CreateView(Transform parent)
        {
            var gameObject = _uiFactory.Spawn(parent);
            gameObject.SetActive(true);
            Assert.IsType<RectTransform>(gameObject.transform);
            return gameObject.GetComponent<TRowView>();
        }

        private void DestroyView(TRowView view)
        {
            // Despawns the view's root object rather than the component itself.
            _uiFactory.Despawn(GetRoot(view).gameObject, null);
        }

        private void ThrowIfMissingRowComponent()
        {
            Assert.IsNotNull(_uiFactory);
            // Fails fast at construction, naming the concrete factory and the prefab, instead of
            // letting GetComponent return null views later.
            if (_uiFactory.Prefab.GetComponent<TRowView>() == null)
            {
                string factoryName = GetType().Name;
                string prefabName = _uiFactory.Prefab.name;
                Type rowComponentType = typeof(TRowView);
                throw Assert.CreateException(
                    $"{factoryName}: Prefab {prefabName} missing " +
                    $"'{rowComponentType}' component.");
            }            
        } 

        private RectTransform GetRoot(TRowView view)
        {
            return view.RectTransform;
        }
        
        private TRowView OnPoolCreate()
        {
            return CreateView();
        }
        
        private void OnPoolDestroy(TRowView view)
        {
            DestroyView(view);
        }

        private void OnPoolGet(TRowView view)
        {
            GetRoot(view).gameObject.SetActive(true);
        }
        
        private void OnPoolRelease(TRowView view)
        {
            GetRoot(view).gameObject.SetActive(false);
        }
    }
}
