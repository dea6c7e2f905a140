using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // UiBuilder is responsible for constructing object registries, based on UiExports that are
    // stored in resources
    public class UiBuilder : IDisposable
    {
        /// <summary>
        /// Static and shared by every UiBuilder; Initialize rewrites it when a colour scheme is
        /// active, so a later instance changes the load path for all.
        /// </summary>
        public static string RootResourceDir = "UiExports";

        const string ResourceDir = "UiExports";

        readonly UnityEventManager _unityEventManager;
        readonly IUiResourceLoader _resourceLoader;
        readonly UiObjectBuilderFactory _uiObjectBuilderFactory;
        readonly ColorSchemeManager _schemeManager;

        readonly HashSet<UiKeyPair> _processedFiles = new HashSet<UiKeyPair>();
        readonly Dictionary<UiKeyPair, object> _cachedDataObjects = new Dictionary<UiKeyPair, object>();
        readonly Dictionary<UiKeyPair, UiItemSavedInfo> _uiItems = new Dictionary<UiKeyPair, UiItemSavedInfo>();
        readonly AutoCreateDictionary<UiKeyPair, Stack<UiObjectRegistry>> _despawned = new AutoCreateDictionary<UiKeyPair, Stack<UiObjectRegistry>>();

        Transform _poolTransform;
        int _rootIdCounter = 0;

        bool _disposed;

        public UiBuilder(
            UiObjectBuilderFactory uiObjectBuilderFactory,
            IUiResourceLoader resourceLoader,
            ColorSchemeManager schemeManager,
            UnityEventManager unityEventManager)
        {
            _unityEventManager = unityEventManager;
            _resourceLoader = resourceLoader;
            _uiObjectBuilderFactory = uiObjectBuilderFactory;
            _schemeManager = schemeManager;
        }

        [Inject]
        public void Initialize()
        {
            if (!String.IsNullOrEmpty(_schemeManager.CurrentScheme))
            {
                RootResourceDir = "{0}/{1}".Fmt(ResourceDir, _schemeManager.CurrentScheme);
            }
        }

        public void Dispose()
        {
            // Set before destroying the pool so that Despawn calls made during teardown return
            // early instead of recreating the pool object.
            _disposed = true;

            if (_poolTransform != null)
            {
                GameObject.Destroy(_poolTransform.gameObject);
            }
        }

        /// <summary>
        /// Only parsed layouts and data objects are dropped; despawned registries stay pooled under
        /// their keys and are still reused by BuildUi.
        /// </summary>
        public void ClearCache()
        {
            _processedFiles.Clear();
            _cachedDataObjects.Clear();
            _uiItems.Clear();
        }

        /// <summary>
        /// The pool object is created inactive, so anything parented under it becomes inactive in
        /// the hierarchy without touching its own active flag.
        /// </summary>
        Transform GetPoolTransform()
        {
            if (_poolTransform == null)
            {
                _poolTransform = new GameObject("UiPool").transform;
                _poolTransform.gameObject.SetActive(false);
            }

            return _poolTransform;
        }

        public void Despawn(string uiKey, UiObjectRegistry reg)
        {
            // During application quit or after Dispose the pool may already be destroyed, so the
            // registry is not pooled at all.
            if (_unityEventManager.IsQuitting || _disposed)
            {
                return;
            }

            var root = reg.Root;

            // Set parent first so that we never get a hierarchy of gameobjects under a prefab that is deactivated
            // since this creates bad errors in UGUI (NpgHandle NullRef exceptions)
            root.transform.SetParent(GetPoolTransform(), false);
            Assert.IsEqual(root.gameObject.activeInHierarchy, false);

            // Registries are pooled per parsed key, so "a@b" and "A@B" share one stack because
            // both parse to lower case.
            _despawned[UiKeyPair.Parse(uiKey)].Push(reg);
        }

        public UiObjectRegistry BuildUi(string uiKey)
        {
            return BuildUi(UiKeyPair.Parse(uiKey));
        }

        public UiObjectRegistry BuildUi(UiKeyPair keyPair)
        {
            return BuildUi(null, keyPair);
        }

        public UiObjectRegistry BuildUi(Transform parent, string uiKey)
        {
            return BuildUi(parent, UiKeyPair.Parse(uiKey));
        }

        // UI can only be random access when the object does not require any bindings from a parent
        // object, such as a parameterized control
        public UiObjectRegistry BuildUi(Transform parent, UiKeyPair keyPair, bool isBeingExtended = false)
        {
            // Reuse path: a pooled registry skips parsing and building entirely but must have its
            // root rect restored, since callers may have moved or resized it.
            var despawnedStack = _despawned[keyPair];

            if (despawnedStack.Any())
            {
                var registry = despawnedStack.Pop();

                registry.Root.GetComp<RectTransform>().SetLocals(registry.RootInfo.Locals);

                registry.Root.transform.SetParent(parent == null ? null : parent, false);
                // The root stayed active while pooled, only its pool parent was inactive, so this
                // mainly matters for roots deactivated by the caller.
                registry.Root.SetActive(true);

                return registry;
            }

            using (ProfileBlock.Start("UiBuilder.BuildUi({0})", keyPair))
            {
                var debugContext = new Stack<UiItemSavedInfo>();

                try
                {
                    var reg = BuildUiInternal(parent, keyPair, debugContext, isBeingExtended);

                    Assert.That(debugContext.Count == 0);

                    // InstanceCounter lives on the cached layout item, so names keep counting up
                    // across builds until ClearCache replaces the item.
                    reg.Root.name = "{0}({1})".Fmt(reg.Root.name, _uiItems[keyPair].InstanceCounter++);

                    // A freshly built root must match the exported rect exactly; the pooled path
                    // above relies on RootInfo.Locals holding these values.
                    AssertRectsAreEqual(reg.Root.GetComp<RectTransform>().GetLocals(), reg.RootInfo.Locals);

                    return reg;
                }
                catch (Exception e)
                {
                    // The debug stack still holds the elements entered when the failure happened,
                    // giving the path to the failing element.
                    throw new Exception(
                        "While building UI with key '{0}'.  \nUI Object Context: {1}".Fmt(
                            keyPair, DebugContextToString(debugContext)), e);
                }
            }
        }

        void AssertRectsAreEqual(RectLocals locals1, RectLocals locals2)
        {
            Assert.IsEqual(locals1.AnchorMin, locals2.AnchorMin);
            Assert.IsEqual(locals1.AnchorMax, locals2.AnchorMax);
            Assert.IsEqual(locals1.AnchoredPosition, locals2.AnchoredPosition);
            Assert.IsEqual(locals1.SizeDelta, locals2.SizeDelta);
            Assert.IsEqual(locals1.Pivot, locals2.Pivot);
        }

        string DebugContextToString(Stack<UiItemSavedInfo> debugContext)
        {
            // The stack enumerates top first, so it is reversed to print from the root down, e.g.
            // "Window (Panel) -> Ok (Button)".
            return debugContext.Reverse().Select(
                x => DebugContextInfoToString(x)).Join(" -> ");
        }

        string DebugContextInfoToString(UiItemSavedInfo info)
        {
            if (!String.IsNullOrEmpty(info.Name))
            {
                return "{0} ({1})".Fmt(info.Name, info.Type);
            }

            if (!String.IsNullOrEmpty(info.Id))
            {
                return "{0} ({1})".Fmt(info.Id, info.Type);
            }

            return "({0})".Fmt(info.Type);
        }

        /// <summary>
        /// Loads the layout on first use and asserts if the key has no layout resource.
        /// </summary>
        UiItemSavedInfo GetGlobalItemInfo(UiKeyPair keyPair)
        {
            LazyLoadFile(keyPair);

            var itemInfo = _uiItems.TryGetValue(keyPair);
            Assert.IsNotNull(itemInfo, "Could not find ui item '{0}'", keyPair);

            // Set the ID so that it's available as a property if specified in control xml
            // This will be overridden anyway later in the second pass
            itemInfo.Id = keyPair.GlobalId;
            return itemInfo;
        }

        public T BuildDataObject<T>(string uiKey)
        {
            return BuildDataObject<T>(UiKeyPair.Parse(uiKey));
        }

        /// <summary>
        /// Data objects are built once per key and then shared; a second call with a different T
        /// for the same key fails the type assertion.
        /// </summary>
        public T BuildDataObject<T>(UiKeyPair keyPair, bool isBeingExtended = false)
        {
            Assert.That(!typeof(T).DerivesFromOrEqual<Component>(), "For MonoBehaviours, use 'BuildUi'");

            object obj;

            if (!_cachedDataObjects.TryGetValue(keyPair, out obj))
            {
                obj = BuildDataObjectInternal(keyPair, isBeingExtended);
                _cachedDataObjects.Add(keyPair, obj);
            }

            // The reason we should delegate data caching to UiBuilders is because data objects may pull
            // certain resources that are not expected to be destroyed (such as Shaders)
            Assert.IsType<T>(obj);
            return (T)obj;
        }

        object BuildDataObjectInternal(UiKeyPair keyPair, bool isBeingExtended)
        {
            var itemInfo = GetGlobalItemInfo(keyPair);

            var allRegistries = new List<UiObjectInfo>();
            var reg = new UiObjectRegistry(keyPair, keyPair.GlobalId, null);

            var debugContext = new Stack<UiItemSavedInfo>();
            var rootObject = BuildObjectInternal(null, reg, itemInfo, keyPair, allRegistries, debugContext, false);

            // Data objects have no root transform, so any Component produced while building one is
            // treated as orphaned and destroyed at once.
            foreach (var reversedPair in allRegistries.Reversed())
            {
                var builder = reversedPair.Builder;
                builder.FinalizeObjectPropertiesFirstPass(reversedPair);

                var component = reversedPair.Value as Component;

                if (component != null)
                {
                    Log.Warn("Found orphaned control with path '{0}'.  Control has been deleted.", reversedPair.FullPath);
                    GameObject.DestroyImmediate(component.gameObject);
                }
            }

            return rootObject;
        }

        UiObjectRegistry BuildUiInternal(
            Transform parent, UiKeyPair keyPair, Stack<UiItemSavedInfo> debugContext, bool isBeingExtended)
        {
            var allRegistries = new List<UiObjectInfo>();
            // Top registry of the tree; every element with an Id below adds its objects into it
            // through sub-registries.
            var reg = new UiObjectRegistry(keyPair, keyPair.GlobalId, null);

            // Start off every root ui object with an artboard to guarantee that the object has height/width
            var windowItem = CreateTempArtboardItem(keyPair);

            windowItem.SetProperty("HAlign", "Stretch");
            windowItem.SetProperty("VAlign", "Stretch");

            // Create dummy parent that does not own the game object
            // Then the first object will create the object for us to use as the parent of the others
            var uiObjectInfo = new UiObjectInfo(null, null, null);
            // The dummy parent carries only the caller's transform as its Value, so the first
            // built object can attach to it; a null parent builds at scene root.
            uiObjectInfo.Value = parent;

            // Children.Single holds because CreateTempArtboardItem leaves exactly one child, the
            // real layout root.
            var rootComponent = (Component)BuildObjectInternal(
                uiObjectInfo, reg, windowItem.Children.Single(), keyPair, allRegistries, debugContext, true);

            var rootObj = rootComponent.gameObject;

            FinalizePropertiesAndRemoveOrphanedObjects(allRegistries, rootObj.transform, isBeingExtended);

            return reg;
        }

        public bool IsValidKey(string uiKey)
        {
            var keyPair = UiKeyPair.TryParse(uiKey);

            if (keyPair == null)
            {
                return false;
            }

            return IsValidKey(keyPair);
        }

        public bool IsValidKey(UiKeyPair keyPair)
        {
            if (!TryLoadFile(keyPair))
            {
                return false;
            }

            // A loaded file is always registered under the same key, so this is false only when
            // the resource is missing or empty.
            return _uiItems.ContainsKey(keyPair);
        }

        UiItemSavedInfo CreateTempArtboardItem(UiKeyPair keyPair)
        {
            var itemInfo = GetGlobalItemInfo(keyPair);

            // Clone to make sure we don't accidently modify the parsed file data
            var parentWindowItem = itemInfo.ShallowClone(null);
            // Clearing ParentSize and the children on the clone leaves the cached item's own
            // values and child list as they were.
            parentWindowItem.ParentSize = null;
            parentWindowItem.ClearChildren();
            parentWindowItem.AddChild(itemInfo);
            return parentWindowItem;
        }

        void LazyLoadFile(UiKeyPair keyPair)
        {
            Assert.That(TryLoadFile(keyPair), "Could not find UI with ui key '{0}'", keyPair);
        }

        bool TryLoadFile(UiKeyPair keyPair)
        {
            // Loaded files are never re-read until ClearCache, even if the resource changes.
            if (_processedFiles.Contains(keyPair))
            {
                return true;
            }

            using (ProfileBlock.Start("UiBuilder.LoadFile({0})", keyPair))
            {
                var path = "{0}/{1}/{2}/Layout".Fmt(RootResourceDir, keyPair.FileId, keyPair.GlobalId);
                var contents = _resourceLoader.LoadJson(path);

                // Empty or missing content is reported as not found and is not remembered, so the
                // next call tries to load again.
                if (String.IsNullOrEmpty(contents))
                {
                    return false;
                }

                // Marked as processed before parsing; if deserialisation throws, the key counts as
                // loaded with no item, and later lookups fail the not-found assertion.
                _processedFiles.Add(keyPair);

                var item = UiLayoutDeserializer.DeserializeLayout(contents);

                // The layout's own GlobalId must match the key, ignoring case, or the resource
                // path points at the wrong export.
                Assert.That(keyPair.GlobalId.CaseInsensitiveEquals(item.GlobalId));
                _uiItems.Add(keyPair, item);
                return true;
            }
        }

        // This step is necessary to handle Extends + using ids to have multile extends point to the same control
        // It's simpler to handle here than in the next step, because otherwise we would need to do this every time we
        // build new UI rather than just once
        void FinalizePropertiesAndRemoveOrphanedObjects(List<UiObjectInfo> allObjects, Transform root, bool isBeingExtended)
        {
            // We perform the delete in two different passes since otherwise FinalizeObjectProperties might
            // fail because of a null pointer exception
            // This step is necessary even though we call FinalizeObjectPropertiesFirstPass above because
            // some objects might need to add additional objects to the registry in the second pass
            foreach (var reversedPair in allObjects.Reversed())
            {
                var builder = reversedPair.Builder;
                builder.FinalizeObjectPropertiesFirstPass(reversedPair);
            }

            foreach (var pair in allObjects)
            {
                var builder = pair.Builder;
                builder.FinalizeObjectPropertiesSecondPass(pair);
            }

            foreach (var reversedPair in allObjects.Reversed())
            {
                var component = reversedPair.Value as Component;

                if (component != null)
                {
                    // An object with no parent that is not the root was never attached to the new
                    // tree, e.g. a control replaced through Extends.
                    if (component.transform.parent == null && component.transform != root)
                    {
                        // This should generally not happen except for some extend cases
                        // Note this will produce some confusing behaviour if using extend
                        // because certain parts of the first UI will be deleted.
                        Log.Warn("Found orphaned control with path '{0}'.  Control has been deleted.", reversedPair.FullPath);
                        GameObject.DestroyImmediate(component.gameObject);
                    }
                    else if (!String.IsNullOrEmpty(reversedPair.Id))
                    {
                        // Finally the dodgy observables need to be able to detect the user specified id's rather
                        // then our auto-generated ids, so reset it here
                        // We cannot do this at the start because all the decorators depend on the ids being unique
                        component.gameObject.name = reversedPair.Id;
                    }
                }
            }
        }

        object BuildObjectInternal(
            UiObjectInfo parentInfo, UiObjectRegistry parentRegistry, UiItemSavedInfo item,
            UiKeyPair rootKeyPair, List<UiObjectInfo> allObjects,
            Stack<UiItemSavedInfo> debugContext, bool isFirst)
        {
            // The root call is not pushed, so the debug path starts at the first real element and
            // the stack is empty again on return.
            if (!isFirst)
            {
                debugContext.Push(item);
            }

            Assert.IsNotNull(item.Type, "Found item with null type with path '{0}'", item.Name);

            var uiObjectBuilder = _uiObjectBuilderFactory.GetBuilder(item.Type);

            Assert.IsNotNull(uiObjectBuilder, "Could not find UI object builder for type '{0}'", item.Type);

            UiObjectRegistry newRegistry;

            // If this object doesn't have an Id and will therefore not show up in the local registry,
            // then make it default to using the same registry as the parent
            if (item.Id == null)
            {
                newRegistry = parentRegistry;
            }
            else
            {
                // Create a new registry each time we encounter a new ID to support cases where ID's
                // can be referenced by a 'path'
                // Note: an additional registry is created at the top anyway, so we just do it first
                newRegistry = new UiObjectRegistry(rootKeyPair, item.Id, parentRegistry);
            }

            var uiObjInfo = new UiObjectInfo(uiObjectBuilder, item, newRegistry);
            uiObjInfo.Parent = parentInfo;

            // Children are built in reverse order and added to the child list in that order.
            foreach (var childXml in item.Children.AsEnumerable().Reverse())
            {
                var childObj = BuildObjectInternal(uiObjInfo, newRegistry, childXml, rootKeyPair, allObjects, debugContext, false);
                uiObjInfo.AddChild(childObj);

                // Maybe add an extra property on our list of params to give back to children
                if (childXml.ParameterName != null)
                {
                    uiObjInfo.AddProperty(childXml.ParameterName, childObj);
                }
                else if (childXml.Name.StartsWith("<") && childXml.Name.EndsWith(">"))
                {
                    // Special xml syntax for specifying parameters
                    // Note: We don't remove the ParameterName reference from the child because
                    // if we are an extension of a control, we need to pass on those parameters to the
                    // control we are extending
                    var paramName = childXml.Name.Substring(1, childXml.Name.Length - 2);
                    uiObjInfo.AddProperty(paramName, childObj);
                }
            }

            // If any of the attributes are unrecognized, show a warning
            foreach (var attribute in uiObjInfo.PropertyIds)
            {
                if (!uiObjectBuilder.ValidProperties.Contains(attribute))
                {
                    Log.Warn("Found invalid property with id '{0}' at '{1}' while constructing ui key '{2}'",
                        attribute, DebugContextToString(debugContext), rootKeyPair);
                }
            }

            // Children are built before their parent, so the builder sees finished child objects
            // and parameters.
            var obj = uiObjectBuilder.BuildObject(uiObjInfo, rootKeyPair, newRegistry);
            uiObjInfo.Value = obj;

            Assert.IsNotNull(obj);

            if (item.Id != null)
            {
                newRegistry.AddObject(item.Id, obj, uiObjInfo);

                // All children registries should already have the appropriate local id's registred, but now we need
                // to copy these to the parent registries
                parentRegistry.AddSubRegistry(item.Id, newRegistry);

                // We use the same registry when item.Id == null but sometimes that registry is shared with others in the case
                // when we construct delegate controls that don't have ids such as eg. <List><SimpleListItem> where
                // SimpleListItem is based on a V8LabeledButton
                // So there might be multiple controls that have the same registry, so only add the item to the registry if
                // it doesn't already exist
                if (!parentRegistry.Contains(item.Id))
                {
                    // The first object added under an Id wins; later ones with the same Id are
                    // kept only in their own registry.
                    parentRegistry.AddObject(item.Id, obj, uiObjInfo);
                }
            }

            // Added after the children, so the list is in post-order: children before parents, the
            // root last.
            allObjects.Add(uiObjInfo);

            if (!isFirst)
            {
                Assert.IsEqual(debugContext.Peek().Name, item.Name);
                debugContext.Pop();
            }

            return obj;
        }
    }
}
