// Stand-in of the game engine's asset loading (Resources, AssetBundle, TextAsset). No art is here: a text
// asset is read from the Resources folder shipped beside the program (path + ".json" or ".txt", its case ignored), a sprite
// is a blank one (missing art), a ScriptableObject type asked for gives a new instance with the engine's defaults, a prefab
// (GameObject) is a blank placeholder that carries the components asked of it, anything else is null.
// A loaded ScriptableObject's [SerializeField] prefab fields (GameObject or a component type), and those of
// the serializable classes it holds, get such placeholders, carrying the component the field names; a
// component a placeholder carries gets placeholder children for its own such fields, but for the view's root
// (a field marked UiTagRoot), which is the placeholder itself. An asset the host registers at a path (one the
// build ships) is given for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<string, Object> _registered = new Dictionary<string, Object>();

        // Host call: an asset that the build ships at a Resources path (e.g. an installer asset of a given
        // script), found by a load of any type it fits.
        public static void RegisterAsset(string path, Object asset) => _registered[path] = asset;

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (_registered.TryGetValue(path, out var shipped) && systemTypeInstance.IsInstanceOfType(shipped)) return shipped;
            var key = (path, systemTypeInstance);
            if (_loaded.TryGetValue(key, out var cached) && cached) return cached;
            var asset = Placeholder(path, systemTypeInstance);
            if (asset != null) _loaded[key] = asset;
            return asset;
        }

        internal static Object Placeholder(string path, Type type)
        {
            var name = Path.GetFileName(path ?? "");
            if (type == typeof(TextAsset))
            {
                var file = new[] { ".json", ".txt" }.Select(x => FindIgnoringCase(path + x)).FirstOrDefault(x => x != null);
                return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
            }
            if (type == typeof(Sprite))
            {
                var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                sprite.name = name;
                return sprite;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var instance = ScriptableObject.CreateInstance(type);
                instance.name = name;
                PlaceholderPrefabFields(instance);
                return instance;
            }
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                return PlaceholderPrefab(name);
            }
            return null;
        }

        // The engine finds a resource whatever the case of its path: each part of the path matched ignoring case.
        static string FindIgnoringCase(string path)
        {
            var found = Path.Combine(AppContext.BaseDirectory, "Resources");
            foreach (var part in path.Split('/', '\\'))
            {
                if (!Directory.Exists(found)) return null;
                found = Directory.EnumerateFileSystemEntries(found).FirstOrDefault(x => string.Equals(Path.GetFileName(x), part, StringComparison.OrdinalIgnoreCase));
                if (found == null) return null;
            }
            return File.Exists(found) ? found : null;
        }

        // A blank prefab standing in for missing art: in no scene (inactive), its instances active.
        static GameObject PlaceholderPrefab(string name)
        {
            var prefab = new GameObject(name) { IsPlaceholderPrefab = true };
            prefab.SceneData = null;
            return prefab;
        }

        // An asset's [SerializeField] prefab fields (GameObject or a component type), and the prefab fields of
        // the serializable classes it holds (an installer's Settings, not its lists), each get a placeholder
        // named after the field, carrying the component the field names; their texture fields a blank texture.
        static void PlaceholderPrefabFields(object holder, bool inAsset = true)
        {
            foreach (var f in Object.SerializedFields(holder.GetType()))
            {
                var value = f.GetValue(holder);
                var type = f.FieldType;
                if (value == null && (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
                    && (!inAsset || f.IsDefined(typeof(SerializeField), false)))
                {
                    var prefab = PlaceholderPrefab(f.Name);
                    f.SetValue(holder, type == typeof(GameObject) ? (object)prefab : prefab.GetComponent(type));
                }
                else if (value == null && type == typeof(Texture2D))
                {
                    f.SetValue(holder, new Texture2D(1, 1) { name = f.Name });
                }
                else if (value != null && !(value is Object) && !(value is System.Collections.IEnumerable) && type.IsClass
                         && type.IsDefined(typeof(SerializableAttribute), false))
                {
                    PlaceholderPrefabFields(value, false);
                }
            }
        }

        [ThreadStatic] static HashSet<Type> _filling;

        // Parts of UI control templates (the prefab named after the control that a layout builder copies, by the
        // template's name and the field of a component it carries) that the layout building the control gives: a
        // dropdown's list and its caption text or an editable one's caption field (the dropdown asserts them unset
        // before it takes them; the caption view the template carries, whose text is that caption, gets none), and a
        // tree's row template (its rows are read for named parts, a label and icons, that a blank one has not) and its
        // scrollbar (optional; a blank one has no handle graphic). A toggle's group is left to the layout wherever the
        // toggle's placeholder stands, a template or a prefab's field (a blank one, that may not switch off, keeps its
        // one toggle on).
        static readonly HashSet<string> _givenByBuilder = new HashSet<string> { "MgTreeList._rowViewTemplate", "MgTreeList._scrollbar",
            "MgDropdown._dropdownItemsList", "MgDropdown._captionInputField", "MgDropdown._captionText", "MgDropdown.CaptionText" };

        // A component carried by a placeholder: its own [SerializeField] fields of GameObject or component type
        // (not the engine's) get blank placeholder children named after the field, carrying that component; for
        // an abstract or interface type, the plainest concrete one deriving from it. Under a UI element they are UI elements.
        internal static void PlaceholderChildren(GameObject placeholder, Component component)
        {
            _filling ??= new HashSet<Type>();
            if (!_filling.Add(component.GetType())) return;
            try
            {
                foreach (var f in Object.SerializedFields(component.GetType()))
                {
                    var type = f.FieldType;
                    if (f.GetValue(component) != null || f.DeclaringType.Namespace?.StartsWith("UnityEngine") == true
                        || !(type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)) continue;
                    if (_givenByBuilder.Contains(placeholder.name.Split('(')[0] + "." + f.Name)
                        || f.DeclaringType.Name == "MgToggle" && f.Name == "_group") continue;
                    if (type.IsAbstract) type = Plainest(type);
                    if (type == null || _filling.Contains(type)) continue;
                    // A view's root (marked UiTagRoot) is, in the engine's prefab, the view's own object.
                    if (f.GetCustomAttributes(false).Any(a => a.GetType().Name == "UiTagRootAttribute"))
                    {
                        f.SetValue(component, type == typeof(GameObject) ? (object)placeholder : placeholder.GetComponent(type));
                        continue;
                    }
                    var child = PlaceholderPrefab(f.Name);
                    if (placeholder.transform is RectTransform || component is EventSystems.UIBehaviour) child.AddComponent<RectTransform>();
                    child.transform.SetParent(placeholder.transform, false);
                    f.SetValue(component, type == typeof(GameObject) ? (object)child : child.GetComponent(type));
                }
            }
            finally
            {
                _filling.Remove(component.GetType());
            }
        }

        static readonly Dictionary<Type, Type> _plainest = new Dictionary<Type, Type>();

        // The concrete component deriving from an abstract one (or implementing an interface) with the fewest members of its own.
        internal static Type Plainest(Type type)
        {
            if (_plainest.TryGetValue(type, out var found)) return found;
            found = type.Assembly.GetTypes().Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && type.IsAssignableFrom(t) && typeof(Component).IsAssignableFrom(t))
                .OrderBy(t => t.GetMembers(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly).Length)
                .ThenBy(t => t.FullName).FirstOrDefault();
            return _plainest[type] = found;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var asset = systemTypeInstance == typeof(Object) ? null : Load(path, systemTypeInstance);
            return asset != null ? new[] { asset } : new Object[0];
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest { asset = Load(path, type) };
            request.Complete();
            return request;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();

        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) => _bytes = Encoding.UTF8.GetBytes(text ?? "");

        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public override string ToString() => text;
    }

    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle();
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle() : null;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.Complete();
            return request;
        }

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type) => Resources.Placeholder(name, type);

        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
}
