/*
 * Chooses which pooled editor to spawn for an EditProperty and routes spawn and despawn calls to
 * the registry's pools. The constructor inverts each pool's edit types and id into lookup tables,
 * asserting that no value type or id maps to two editors. SpawnEditor picks an editor from the
 * property's hints, then its id, then its value type, and swaps in a display-only editor for
 * read-only contexts. It may wrap the result in a vertical or horizontal label editor, recording
 * the real editor type under the SubEditorType hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class PropertyEditorSpawner
    {
        readonly PropertyEditorPoolRegistry _poolRegistry;
        /// <summary>
        /// Both maps store editor types, not pools; the registry keys its pools by EditorType, so
        /// these values go straight to GetPool.
        /// </summary>
        readonly Dictionary<Type, Type> _poolByEditType;
        readonly Dictionary<string, Type> _poolByEditorId;

        public PropertyEditorSpawner(PropertyEditorPoolRegistry poolRegistry)
        {
            _poolRegistry = poolRegistry;

            _poolByEditType = new Dictionary<Type, Type>();
            _poolByEditorId = new Dictionary<string, Type>();

            foreach (var pool in poolRegistry.Pools)
            {
                foreach (var editType in pool.EditTypes)
                {
                    Assert.That(!_poolByEditType.ContainsKey(editType),
                        "Found multiple editors mapped to type '{0}'", editType);
                    _poolByEditType.Add(editType, pool.EditorType);
                }

                // A pool with a null id can only be reached through an EditorType hint or through
                // its value types.
                if (pool.EditorId != null)
                {
                    Assert.That(!_poolByEditorId.ContainsKey(pool.EditorId),
                        "Found multiple editors with id '{0}'", pool.EditorId);
                    _poolByEditorId.Add(pool.EditorId, pool.EditorType);
                }
            }
        }

        public T SpawnEditorExplicit<T>(EditProperty property, Transform parent) where T : PropertyEditor
        {
            return (T)SpawnEditorExplicit(typeof(T), property, parent);
        }

        public PropertyEditor SpawnEditorExplicit(Type editorType, EditProperty property, Transform parent)
        {
            var pool = _poolRegistry.GetPool(editorType);
            return pool.Spawn(property, parent);
        }

        public void Despawn(PropertyEditor editor)
        {
            // The editor's runtime type selects the pool, which works because each pool holds only
            // items of exactly its EditorType.
            _poolRegistry.GetPool(editor.GetType()).Despawn(editor);
        }

        public PropertyEditor SpawnEditor(EditProperty property, Transform parent, bool includeVerticalLabel, bool includeHorizontalLabel)
        {
            var editType = TryChooseEditorType(property);

            // Read-only changes the choice only when some editor matched; an unmatched read-only
            // property still falls through to the object editor below.
            if (editType != null && property.Context.IsReadOnly)
            {
                editType = typeof(DisplayOnlyPropertyEditor);
            }

            PropertyEditorPool pool;

            if (editType == null)
            {
                // No editor matched, so the property is shown as an object; with a vertical label,
                // the label editor is spawned and told through the hint to host an ObjectEditor.
                if (includeVerticalLabel)
                {
                    property.Hints.Add("SubEditorType", typeof(ObjectEditor));
                    pool = _poolRegistry.GetPool<VerticalLabelPropertyEditor>();
                }
                else
                {
                    pool = _poolRegistry.GetPool<ObjectEditor>();
                }
            }
            else
            {
                pool = _poolRegistry.GetPool(editType);

                // For example, a chosen pool with CustomHorizontalLabel false, spawned with
                // includeHorizontalLabel true, yields a HorizontalLabelPropertyEditor whose
                // SubEditorType hint is the chosen type; a pool that draws its own label is
                // spawned directly.
                if (includeHorizontalLabel && !pool.CustomHorizontalLabel)
                {
                    property.Hints.Add("SubEditorType", editType);

                    pool = _poolRegistry.GetPool<HorizontalLabelPropertyEditor>();
                }
            }

            return pool.Spawn(property, parent);
        }

        Type TryChooseEditorType(EditProperty property)
        {
            // Explicit editor type always wins
            Type editorType = property.Hints.TryGet<Type>("EditorType");

            if (editorType != null)
            {
                return editorType;
            }

            string editorId;

            if (property.Hints.TryGet("EditorId", out editorId))
            {
                editorType = TryChooseEditorById(editorId);

                if (editorType != null)
                {
                    return editorType;
                }

                // An unknown id is logged but does not stop selection, which continues with the
                // value type.
                Log.Error("Could not find property editor with id '{0}'", editorId);
            }

            // Choose based on type
            var contextEditType = property.Context.ValueType;

            editorType = TryChooseEditorByValueType(contextEditType);

            if (editorType != null)
            {
                return editorType;
            }

            return null;
        }

        public Type TryChooseEditorById(string id)
        {
            return _poolByEditorId.TryGetValue(id);
        }

        Type TryChooseEditorByValueType<T>()
        {
            return TryChooseEditorByValueType(typeof(T));
        }

        Type TryChooseEditorByValueType(Type editType)
        {
            Type editorType;

            if (_poolByEditType.TryGetValue(editType, out editorType))
            {
                return editorType;
            }

            // For a constructed generic such as List<int> with no exact entry, an editor
            // registered for the open definition List<> is used.
            if (editType.IsGenericType && _poolByEditType.TryGetValue(editType.GetGenericTypeDefinition(), out editorType))
            {
                return editorType;
            }

            // Look for an inherited type, with the most derived type given priority
            editorType = _poolByEditType
                .Where(x => editType.DerivesFromOrEqual(x.Key))
                .OrderBy(x => x.Key, TypeComparer.Instance)
                .Select(x => x.Value).FirstOrDefault();

            if (editorType != null)
            {
                return editorType;
            }

            // As a last resort, try to find an enum editor
            if (editType.IsEnum())
            {
                // Reached only when no registered type matched exactly, by generic definition or
                // by ancestry.
                return typeof(EnumPropertyEditor);
            }

            return null;
        }

        // We don't want to have to register every single enum, so when we get to this
        // point just delegate to the generic Enum editor which uses reflection
        Type GetContextEditType(IEditContext context)
        {
            var editType = context.ValueType;

            if (editType.IsEnum())
            {
                editType = typeof(Enum);
            }

            return editType;
        }
    }
}
