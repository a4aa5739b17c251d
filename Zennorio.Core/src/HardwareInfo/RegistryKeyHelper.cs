/*
 * Wraps a Windows registry key for read-only lookups and returns empty arrays or null instead of
 * throwing when the registry can't be read. Helpers come from the static factories or from
 * TryOpenSubKey. Each helper caches its value names, its sub-key names and every sub-key helper it
 * opens, so repeated lookups reuse the first result. Dispose also disposes the cached sub-key
 * helpers, and the instance lookups throw ObjectDisposedException after it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Core.HardwareInfo {
    internal class RegistryKeyHelper : IDisposable {

        #region Fields

        private readonly RegistryKey key;
        private readonly bool canDisposeKey;
        /// <summary>
        /// Holds the helpers opened by the instance TryOpenSubKey. Names are compared
        /// case-insensitively, so "Foo" and "FOO" give the same helper, and entries stay until
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, RegistryKeyHelper> subKeys;
        /// <summary>
        /// Set by Dispose; after it, a second Dispose returns at once and the lookups throw.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Filled on the first read of ValueNames and SubKeyNames. A failed read stores an empty
        /// array, so the registry is not queried again for this helper.
        /// </summary>
        private string[] valueNames;
        private string[] subKeyNames;

        #endregion

        #region Constructors

        private RegistryKeyHelper(RegistryKey k, bool canDispose) {
            // A null key is rejected here, and the static TryOpenSubKey relies on this to turn a
            // missing sub-key into a false result.
            key = k ?? throw new ArgumentNullException(nameof(k));
            canDisposeKey = canDispose;
            subKeys = new Dictionary<string, RegistryKeyHelper>(StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Factory Methods

        internal static RegistryKeyHelper FromHKLM() {
            return new RegistryKeyHelper(Registry.LocalMachine, true);
        }

        /// <summary>
        /// Wraps a raw native registry handle, such as the one SetupDiOpenDevRegKey returns;
        /// ownsHandle is passed to SafeRegistryHandle unchanged.
        /// </summary>
        internal static RegistryKeyHelper FromHandle(IntPtr ptr, bool ownsHandle) {
            Microsoft.Win32.SafeHandles.SafeRegistryHandle handle = new Microsoft.Win32.SafeHandles.SafeRegistryHandle(ptr, ownsHandle);
            RegistryKey k = RegistryKey.FromHandle(handle);
            return new RegistryKeyHelper(k, true);
        }

        #endregion

        #region Dispose Pattern

        public void Dispose() {
            if (isDisposed)
                return;

            if (!canDisposeKey) {
                try {
                    key.Dispose();
                }
                catch {
                }
            }

            // Cached sub-key helpers are disposed along with this one and the cache is emptied, so
            // helpers handed out by TryOpenSubKey or OpenSubKeys become unusable once their parent
            // is disposed.
            foreach (RegistryKeyHelper h in subKeys.Values)
                h.Dispose();
            subKeys.Clear();
            isDisposed = true;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Opens the sub-key read-only, since OpenSubKey(name) asks for no write access. For a
        /// missing sub-key OpenSubKey gives null, which the constructor rejects, so both a missing
        /// key and an access error end in false with helper set to null.
        /// </summary>
        internal static bool TryOpenSubKey(RegistryKey parent, string name, out RegistryKeyHelper helper) {
            try {
                RegistryKey k = parent.OpenSubKey(name);
                helper = new RegistryKeyHelper(k, false);
                return true;
            }
            catch {
                helper = null;
                return false;
            }
        }

        #endregion

        #region Operaitons

        /// <summary>
        /// Names of the values directly under this key, read once; every caller gets the same
        /// cached array instance.
        /// </summary>
        internal string[] ValueNames {
            get {
                if (isDisposed)
                    throw new ObjectDisposedException(null);

                if (valueNames == null) {
                    try {
                        valueNames = key.GetValueNames();
                    }
                    catch {
                        valueNames = new string[0];
                    }
                }
                return valueNames;
            }
        }

        /// <summary>
        /// Returns the raw stored value with no formatting, or null when the value is missing or
        /// the read fails.
        /// </summary>
        internal object GetValueObject(string name) {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            try {
                return key.GetValue(name);
            }
            catch {
                return null;
            }
        }

        internal string GetValueString(string name) {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            try {
                object val = key.GetValue(name);
                // IFormattable values such as numbers are formatted with the invariant culture, so
                // a DWORD of 1234 reads as "1234" whatever the user's locale. When the value is
                // missing, GetValue returns null and ToString throws into the catch, so the result
                // is null.
                if (val is IFormattable)
                    return ((IFormattable)val).ToString(null, CultureInfo.InvariantCulture);
                else
                    return val.ToString();
            }
            catch {
                return null;
            }
        }

        internal string[] SubKeyNames {
            get {
                if (isDisposed)
                    throw new ObjectDisposedException(null);

                if (subKeyNames == null) {
                    try {
                        subKeyNames = key.GetSubKeyNames();
                    }
                    catch {
                        subKeyNames = new string[0];
                    }
                }
                return subKeyNames;
            }
        }

        /// <summary>
        /// Returns the cached helper if this name was opened before. Otherwise it opens the key and
        /// caches it, so later calls with any casing of the name get the same instance. Failed
        /// opens are not cached and are tried again on the next call.
        /// </summary>
        internal bool TryOpenSubKey(string name, out RegistryKeyHelper helper) {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            if (subKeys.TryGetValue(name, out helper))
                return true;

            if (TryOpenSubKey(key, name, out helper)) {
                subKeys.Add(name, helper);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Yields a helper for each sub-key that opens and skips those that fail. Because this is
        /// an iterator, its body runs only when enumeration starts, so the disposed check happens
        /// then and not at the call.
        /// </summary>
        internal IEnumerable<RegistryKeyHelper> OpenSubKeys() {
            if (isDisposed)
                throw new ObjectDisposedException(null);

            foreach (string name in SubKeyNames) {
                RegistryKeyHelper key;
                if (TryOpenSubKey(name, out key))
                    yield return key;
            }
        }

        #endregion

    }
    
}
