/*
 * Instantiates UI prefabs kept under UiTemplates in a Resources folder through the Zenject
 * container, so the spawned component and the objects created with it receive injection. The
 * template name defaults to the component type's name. The RectTransform overloads parent the new
 * view and then either stretch it over the parent or apply the given RectLocals.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Util
{
    public class UiTemplateFactory
    {
        readonly Zenject.DiContainer _container;

        [Zenject.Inject]
        public UiTemplateFactory(Zenject.DiContainer container)
        {
            _container = container;
        }

        public T Create<T>()
            where T : MonoBehaviour
        {
            // Create<Foo>() loads "UiTemplates/Foo".
            return Create<T>(typeof(T).Name);
        }

        public T Create<T>(RectTransform container)
            where T : MonoBehaviour
        {
            return Create<T>(typeof(T).Name, container);
        }

        public T Create<T>(RectTransform container, RectLocals locals)
            where T : MonoBehaviour
        {
            return Create<T>(typeof(T).Name, container, locals);
        }

        public T Create<T>(string templateName)
            where T : MonoBehaviour
        {
            return Create<T>(templateName, new object[0]);
        }

        /// <summary>
        /// extraArgs are handed to the container for injection alongside its bindings. A missing
        /// prefab fails the assertion, and the message includes the path.
        /// </summary>
        public T Create<T>(string templateName, object[] extraArgs)
            where T : MonoBehaviour
        {
            var path = "UiTemplates/{0}".Fmt(templateName);
            var prefab = (GameObject)Resources.Load(path);
            Assert.IsNotNull(prefab, "Could not find UI template prefab at path '{0}'", path);
            return _container.InstantiatePrefabForComponent<T>(prefab, extraArgs);
        }

        /// <summary>
        /// Like the object[] overload, except that each argument carries an explicit type.
        /// </summary>
        public T Create<T>(string templateName, List<Zenject.TypeValuePair> extraArgs)
            where T : MonoBehaviour
        {
            var path = "UiTemplates/{0}".Fmt(templateName);
            var prefab = (GameObject)Resources.Load(path);
            Assert.IsNotNull(prefab, "Could not find UI template prefab at path '{0}'", path);
            return (T)_container.InstantiatePrefabForComponentExplicit(typeof(T), prefab, extraArgs);
        }

        /// <summary>
        /// The view is created first and only reparented afterwards. These overloads pass no extra
        /// injection arguments.
        /// </summary>
        public T Create<T>(string templateName, RectTransform container)
            where T : MonoBehaviour
        {
            var view = Create<T>(templateName);

            var rect = view.GetComponent<RectTransform>();
            rect.SetParent(container);
            rect.FillToParent();

            return view;
        }

        public T Create<T>(string templateName, RectTransform container, RectLocals locals)
            where T : MonoBehaviour
        {
            var view = Create<T>(templateName);

            var rect = view.GetComponent<RectTransform>();
            rect.SetParent(container);
            rect.SetLocals(locals);

            return view;
        }
    }
}
