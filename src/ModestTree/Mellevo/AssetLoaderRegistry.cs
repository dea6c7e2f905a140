/*
 * Creates asset loaders from registered definitions through a dependency-injection container. A
 * definition with a file type serves as a content loader for that type. A definition without one
 * is keyed by handle type and serves for keys that have no entry. The constructor checks each
 * loader type and indexes the definitions; for the same file type or handle type, a later
 * definition replaces an earlier one in the index, while the full list keeps all of them for
 * lookups by handle type. Each created loader receives the asset key as an extra constructor
 * argument.
 */
using System;
using System.Collections.Generic;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class AssetLoaderRegistry
    {
        readonly DiContainer _container;

        readonly List<Definition> _definitions;
        readonly Dictionary<MtFileTypes, Definition> _typedDefinitions;
        readonly Dictionary<Type, Definition> _missingDefinitions;

        public AssetLoaderRegistry(DiContainer container, List<Definition> definitions)
        {
            _definitions = definitions;
            _typedDefinitions = new Dictionary<MtFileTypes, Definition>();
            _missingDefinitions = new Dictionary<Type, Definition>();

            var requiredType = typeof(IAssetLoader);

            foreach (var definition in definitions)
            {
                // Construction throws on the first definition whose loader type does not implement
                // IAssetLoader.
                if (!requiredType.IsAssignableFrom(definition.LoaderType))
                {
                    throw Assert.CreateException("LoaderType '{0}' for file type '{1}' is not an IAssetLoader.", definition.LoaderType, definition.FileType);
                }

                if (definition.FileType != null)
                {
                    // The last definition for a file type wins; for example, if an image type
                    // lists a texture loader and then a sprite loader, lookup by file type alone
                    // yields the sprite loader.
                    _typedDefinitions[definition.FileType.Value] = definition;
                }
                else
                {
                    _missingDefinitions[definition.HandleType] = definition;
                }
            }
        }

        public IAssetLoader CreateMissingLoader(Type handleType, Guid assetKey)
        {
            Definition definition = null;

            if (!_missingDefinitions.TryGetValue(handleType, out definition))
            {
                throw Assert.CreateException("Unable to find AssetLoader definition for '{0}'", handleType);
            }

            // Instantiates through the definition's own container, passing the asset key as an
            // extra argument.
            return (IAssetLoader)definition.Container.Instantiate(definition.LoaderType, new object[]{ assetKey });
        }

        /// <summary>
        /// Whether the loader of a file type gives out the handle type.
        /// </summary>
        public bool HasFileLoader(MtFileTypes fileType, Type handleType)
        {
            return FindFileLoader(fileType, handleType) != null;
        }

        public IAssetLoader CreateFileLoader(MtFileTypes fileType, Guid assetKey, Type handleType = null)
        {
            Definition definition;
            // With a handle type, the full list is searched, so definitions replaced in
            // _typedDefinitions can still be found.
            if (handleType != null)
            {
                definition = FindFileLoader(fileType, handleType);
            }
            else
            {
                _typedDefinitions.TryGetValue(fileType, out definition);
            }

            // Throws both when no file-type definition exists and when none matches the handle
            // type.
            if (definition == null)
            {
                throw Assert.CreateException("Unable to find AssetLoader definition for '{0}'", fileType);
            }

            return (IAssetLoader)definition.Container.Instantiate(definition.LoaderType, new object[]{ assetKey });
        }

        // Of the loaders of one file type (an image is read as a texture or a sprite), the one that
        // gives out the handle's type.
        Definition FindFileLoader(MtFileTypes fileType, Type handleType)
        {
            // Returns the first match in list order, or null when none matches. IsAssignableFrom
            // lets a definition whose handle type derives from the requested type match.
            // Missing-asset definitions have a null FileType and therefore never equal a file
            // type.
            return _definitions.Find(cur => cur.FileType == fileType && handleType.IsAssignableFrom(cur.HandleType));
        }

        public class Definition
        {
            public readonly DiContainer Container;
            /// <summary>
            /// Null marks a definition used for missing assets, which is indexed by HandleType
            /// instead.
            /// </summary>
            public readonly MtFileTypes? FileType;
            public readonly Type HandleType;
            public readonly Type LoaderType;

            public Definition(DiContainer container, MtFileTypes? fileType, Type handleType, Type loaderType)
            {
                Container = container;
                FileType = fileType;
                HandleType = handleType;
                LoaderType = loaderType;
            }
        }
    }
}
