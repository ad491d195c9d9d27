using System.Linq;

namespace Torritix.Asimov.Configuration.Storage
{
    /// <summary>
    /// Keeps configuration values under one registry root key. Each public call makes the
    /// composite path (rootKey\name) of every value name and hands it to the protected method
    /// that a storage overrides.
    /// </summary>
    public abstract class RegistryStorageBase
    {
        //fields
        private readonly string _RootKey;

        /// <summary>
        /// The kinds of a registry value, with the numbers of Microsoft.Win32.RegistryValueKind, so
        /// one casts to the other.
        /// </summary>
        public enum LocalRegistryValueKind
        {
            None = -1,
            Unknown = 0,
            String = 1,
            ExpandString = 2,
            Binary = 3,
            DWord = 4,
            MultiString = 7,
            QWord = 11
        }

        /// <summary>
        /// One value of a batch write: its composite path, the value and its kind.
        /// </summary>
        public class SetValuesEncapsulation
        {
            public string CompositePath { get; set; }
            public object Value { get; set; }
            public LocalRegistryValueKind ValueType { get; set; }
        }

        //constructor
        protected RegistryStorageBase(string rootKey)
        {
            _RootKey = rootKey;
        }

        //methods
        public object GetValue(string name, object defaultValue)
        {
            return GetRegistryValue(CompositePath(name), defaultValue);
        }

        /// <summary>
        /// Returns the values in the order of the names; a missing one comes back as defaultValue.
        /// </summary>
        public object[] GetValues(string[] names, object defaultValue)
        {
            return GetMultipleRegistryValues(names.Select(CompositePath).ToArray(), defaultValue);
        }

        public void SetValue(string name, object value, LocalRegistryValueKind valueType)
        {
            SetRegistryValue(CompositePath(name), value, valueType);
        }

        /// <summary>
        /// Writes values[i] of kind valueTypes[i] under names[i], in one call.
        /// </summary>
        public void SetValues(string[] names, object[] values, LocalRegistryValueKind[] valueTypes)
        {
            SetMultipleRegistryValues(names.Select((name, i) => new SetValuesEncapsulation
            {
                CompositePath = CompositePath(name),
                Value = values[i],
                ValueType = valueTypes[i]
            }).ToArray());
        }

        public void DeleteValue(string name)
        {
            DeleteRegistryValue(CompositePath(name));
        }

        public void DeleteValues(string[] names)
        {
            DeleteMultipleRegistryValues(names.Select(CompositePath).ToArray());
        }

        private string CompositePath(string name)
        {
            return _RootKey + @"\" + name;
        }

        protected abstract object GetRegistryValue(string compositePath, object defaultValue);

        protected abstract object[] GetMultipleRegistryValues(string[] compositePaths, object defaultValue);

        protected abstract void SetRegistryValue(string compositePath, object value, LocalRegistryValueKind valueType);

        protected abstract void SetMultipleRegistryValues(SetValuesEncapsulation[] encapsulatedValues);

        protected abstract void DeleteRegistryValue(string compositePath);

        protected abstract void DeleteMultipleRegistryValues(string[] compositePaths);
    }
}
