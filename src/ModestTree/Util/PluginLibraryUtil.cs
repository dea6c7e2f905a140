using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using ModestTree;
using System.Reflection;
using System;
using System.IO;

namespace ModestTree.Util
{
    [DebuggerStepThrough]
    public static class PluginLibraryUtil
    {
        static readonly List<Assembly> _list = new List<Assembly>();
        static readonly Dictionary<string, Assembly> _lookup = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        static PluginLibraryUtil()
        {
            // Find all assemblies already loaded in the current domain
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || assembly.ReflectionOnly)
                {
                    continue;
                }

                var assemblyName = assembly.FullName;
                int indexOfComma = assembly.FullName.IndexOf(',');

                if (indexOfComma >= 0)
                {
                    assemblyName = assembly.FullName.Substring(0, indexOfComma);
                }
                else
                {
                    assemblyName = Path.GetFileNameWithoutExtension(assembly.Location);
                }

                // The first assembly seen with a simple name wins; later ones are not listed or
                // indexed.
                if (!_lookup.ContainsKey(assemblyName))
                {
                    _list.Add(assembly);
                    _lookup.Add(assemblyName, assembly);
                }
            }

            // Re-try loading referenced assemblies for the primary assemblies
            // This is needed for unit tests, which can execute before the plugins are loaded
            var entryAssembly = Assembly.GetEntryAssembly();

            if (entryAssembly != null)
            {
                // Copied because LoadFromFile adds to _list while the loop runs.
                foreach (var rootAssembly in _list.ToArray())
                {
                    // References of every indexed assembly are searched for only in the entry
                    // assembly's folder.
                    var searchDir = Path.GetDirectoryName(entryAssembly.Location);

                    if (!String.IsNullOrEmpty(searchDir))
                    {
                        foreach (var reference in rootAssembly.GetReferencedAssemblies())
                        {
                            LoadFromFile(rootAssembly.FullName, reference.Name, searchDir);
                        }
                    }
                }
            }

            // Subscribed last, so requests raised while the registry is being built are not
            // answered from a half-filled lookup.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
        }

        public static IReadOnlyList<Assembly> LoadedAssemblies
        {
            get
            {
                // The live list is returned, so callers see assemblies loaded later.
                return _list;
            }
        }

        public static Assembly FindAssembly(string assemblyName)
        {
            Assembly assembly;

            if (_lookup.TryGetValue(assemblyName, out assembly))
            {
                return assembly;
            }

            // Null both for unknown names and for names whose load already failed.
            return null;
        }

        // Adding plugin folders to the PATH environment variable is needed for unity editor,
        // since it's how it finds unmanaged dlls for some reason
        static public void AddNativeDllSearchDirectory(string path)
        {
            // Linux returns without changing PATH.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return;
            }

            var pathVar = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;
            // Prepended, so this folder is searched before existing entries; calling again with
            // the same path adds it again.
            pathVar = path + Path.PathSeparator + pathVar;

            Environment.SetEnvironmentVariable("PATH", pathVar);
        }

        public static void LoadDirectory(string pluginsDirectoryPath)
        {
            // Every .dll under the tree is named and looked for in the folder it sits in.
            var paths = Directory.GetFiles(pluginsDirectoryPath, "*.dll", SearchOption.AllDirectories);

            foreach (var fullPath in paths)
            {
                string assemblyName = Path.GetFileNameWithoutExtension(fullPath);
                LoadAssembly(Path.GetDirectoryName(fullPath), assemblyName);
            }
        }

        // Returns the assembly it loaded, or null if it wasn't valid
        public static Assembly LoadLibrary(string fullPath)
        {
            return LoadAssembly(
                Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath));
        }

        public static Assembly LoadAssembly(string pluginsDirectoryPath, string assemblyName)
        {
            Assembly assembly;

            if (_lookup.TryGetValue(assemblyName, out assembly))
            {
                return assembly;
            }

            // The assembly's own name is passed as the primary name for the log message.
            return LoadFromFile(assemblyName, assemblyName, pluginsDirectoryPath);
        }

        // mono has some weird shit to find these automatically, but it either doesn't work for
        // editor, or seems to not work for subfolders, so just do it manually
        static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name;

            int indexOfComma = assemblyName.IndexOf(',');

            if (indexOfComma >= 0)
            {
                // Only the simple name is matched; version, culture and key token in the request
                // are ignored.
                assemblyName = assemblyName.Substring(0, indexOfComma);
            }

            Assembly assembly;
            _lookup.TryGetValue(assemblyName, out assembly);

            // During editor compiles, we sometimes need to return null here (annoyingly)
            // Unity seems to have several missing assemblies that do not exist or are broken
            return assembly;
        }

        static Assembly LoadFromFile(string primaryName, string assemblyName, string assemblySearchDirectory)
        {
            Assembly assembly;

            if (_lookup.TryGetValue(assemblyName, out assembly))
            {
                return assembly;
            }

            string path = Path.Combine(assemblySearchDirectory, assemblyName + ".dll");
            path = Path.GetFullPath(path);

            if (File.Exists(path))
            {
                try
                {
                    assembly = Assembly.LoadFrom(path);
                    _list.Add(assembly);
                    // Added before the references are walked, so a cycle of references ends at the
                    // lookup check instead of recursing forever.
                    _lookup.Add(assemblyName, assembly);
                }
                catch
                {
                    Log.Info("failed to load plugin DLL at \"" + path + "\" for " + primaryName);
                    // Recording null stops every later request for this name from trying the file
                    // again; AssemblyResolve then returns null for it.
                    _lookup.Add(assemblyName, null);
                    return null;
                }

                foreach (var reference in assembly.GetReferencedAssemblies())
                {
                    // Each dependency is looked for in the same folder first; primaryName is kept
                    // only to say which plugin needed a file that failed to load.
                    LoadFromFile(primaryName, reference.Name, assemblySearchDirectory);
                }
            }
            else
            {
                assembly = TryLoadAssembly(assemblyName);

                // When a System.* name can't be loaded, the request falls back to mscorlib, which
                // must already be indexed by the static constructor.
                if (assembly == null && assemblyName.StartsWith("System."))
                {
                    // Mono framework? Not sure why it's needed here since mscorlib should be the
                    // only root referenced assembly
                    _lookup.TryGetValue("mscorlib", out assembly);
                    Assert.IsNotNull(assembly, "mscorlib not loaded but trying to access " + assemblyName);
                }

                // Cached even when null, so a name that can't be found is looked up only once.
                // Throws if the recursive loads above already added the name.
                _lookup.Add(assemblyName, assembly);
            }

            return assembly;
        }

        static Assembly TryLoadAssembly(string name)
        {
            try
            {
                // Other load errors, such as a bad image, are not caught here and reach the
                // caller.
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (FileLoadException)
            {
                return null;
            }
        }
    }
}
