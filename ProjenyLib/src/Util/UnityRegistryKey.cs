using Microsoft.Win32;
using System;
using System.Linq;
using System.Text;

namespace ProjenyLib.Util
{
    // Mimic install script to generate license:
    // Reference: https://answers.unity.com/questions/916621/license-activation-of-unity-via-command-line-witho.html
    internal class UnityRegistryKey : IDisposable
    {
        private readonly IProjenyContext _context;
        private RegistryKey _regkey;
        private string[] _valueNames;  // Caused valueNames like 'Lic_h196665150', capture list to handle hashes.

        public UnityRegistryKey(IProjenyContext context)
        {
            _context = context;

            string key = @"SOFTWARE\Unity Technologies\Unity Editor 5.x";

            // Opened writable because values are rewritten later. The value-name list is captured
            // once here, so names added to the key afterwards are not seen by ResolveValueName.
            _regkey = Registry.CurrentUser.OpenSubKey(key, writable: true);
            _valueNames = _regkey.GetValueNames();
        }

        /// <summary>
        /// Any failure is reported as false, including a name that cannot be resolved or a kind
        /// that cannot be converted.
        /// </summary>
        public bool TrySetValue(string valueName, string value)
        {
            try
            {
                SetValue(valueName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TrySetValue(string valueName, bool value)
        {
            try
            {
                SetValue(valueName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SetValue(string valueName, string value)
        {
            // Variables in the value are expanded before it is written. Bool values skip this
            // step.
            value = _context.Vars.Expand(value, null);
            SetValueInternal(valueName, value);
        }

        public void SetValue(string valueName, bool value)
        {
            SetValueInternal(valueName, value);
        }

        /// <summary>
        /// The order matters: the hashed name has to be found before its existing kind can be read
        /// and the value converted to match that kind.
        /// </summary>
        private void SetValueInternal(string valueName, object value)
        {
            valueName = ResolveValueName(valueName);
            value = ResolveValue(valueName, value);
            _regkey.SetValue(valueName, value);
        }

        /// <summary>
        /// Matches the requested name, ignoring case, against the stored name with its final
        /// "_h..." suffix removed. "Lic_h123", for example, matches "Lic". The first match wins.
        /// </summary>
        private string ResolveValueName(string sourceName)
        {
            var comparer = StringComparer.InvariantCultureIgnoreCase;

            foreach (var valueName in _valueNames)
            {
                // 'Lic_h1699999999' minus '_hASH' == 'Lic'
                var extractName = valueName.Substring(0, valueName.LastIndexOf("_h"));

                if (comparer.Equals(extractName, sourceName))
                {
                    return valueName;
                }
            }

            throw new ProjenyException("Value '" + sourceName + "' not found in registry key " + _regkey.Name);
        }

        /// <summary>
        /// The existing value decides the written kind. Only string-to-Binary and bool-to-DWord are
        /// converted, and every other pairing throws.
        /// </summary>
        private object ResolveValue(string valueName, object sourceValue)
        {
            RegistryValueKind regkind = _regkey.GetValueKind(valueName);

            switch (regkind)
            {
                case RegistryValueKind.Binary:
                    {
                        var s = sourceValue as string;

                        if (s != null)
                        {
                            const byte terminator = 0;
                            // Strings are stored as ASCII bytes with a trailing zero. "ab", for
                            // example, becomes 61 62 00.
                            var target = Encoding.ASCII.GetBytes(s).Append(terminator).ToArray();
                            return target;
                        }
                    }
                    break;

                case RegistryValueKind.DWord:
                    {
                        if (sourceValue is bool)
                        {
                            var sourceBool = (bool)sourceValue;
                            // true is stored as 1 and false as 0.
                            var value = sourceBool ? 1 : 0;
                            return value;
                        }
                    }
                    break;
            }

            throw new ProjenyException($"Cannot resolve value '{sourceValue}'" +
                $" as kind '{regkind}'" +
                $" for regkey '{valueName}'");
        }

        void IDisposable.Dispose()
        {
            // The key is null if the subkey did not exist, but the constructor would already have
            // thrown on GetValueNames in that case.
            _regkey?.Dispose();
        }
    }
}
