/*
 * Reads, writes and deletes configuration values through an IRegistry obtained from a shared
 * service factory, layered under RegistryStorageBase. Each operation creates a registry through
 * the factory inside a using block, so the handle is disposed when that call ends. The factory is
 * fetched from ServiceFactoryPool by the first constructor call or by InitSecurity, and every
 * override relies on it already being set. The batch methods try the registry's multi-value calls
 * first, and once any of them throws, a shared static flag switches all batch work to per-item
 * calls.
 */
using System;
using Torritix.Asimov.ServiceShell.Core;
using Torritix.Asimov.Storage;

namespace Torritix.Asimov.Configuration.RemoteStorage
{
    public sealed class RemoteRegistryStorage :
        Torritix.Asimov.Configuration.Storage.RegistryStorageBase
    {
        //fields
        static IServiceFactory _ServiceFactory;
        /// <summary>
        /// Set to true the first time any batch call throws and never cleared here, so from then on
        /// every instance uses the per-item loops.
        /// </summary>
        private static bool multiplesNotSupported;
        //static
        static RemoteRegistryStorage()
        {
        }
        //constructor
        public RemoteRegistryStorage(string rootKey)
            : base(rootKey)
        {
            // Only the first construction fetches the factory; later instances reuse the same one.
            if (null == _ServiceFactory)
            {
                _ServiceFactory = ServiceFactoryPool.Get("Storage.Principal");
            }
        }

        /// <summary>
        /// May run before any instance exists, so it fetches the factory itself when needed before
        /// passing the module name and sequence to the registry.
        /// </summary>
        public static void InitSecurity(string mainModuleName, Int64 initialSequence)
        {
            if (null == _ServiceFactory)
            {
                _ServiceFactory = ServiceFactoryPool.Get("Storage.Principal");
            }
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                registry.InitSecurity(mainModuleName, initialSequence);
            }
        }

        //methods
        protected override object GetRegistryValue(
            string compositePath, object defaultValue)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                return registry.GetValue(compositePath, defaultValue);
            }
        }

        protected override object[] GetMultipleRegistryValues(string[] compositePaths, object defaultValue)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                if (!multiplesNotSupported)
                {
                    // Any exception from GetValues sets the flag, not only one meaning the call is
                    // unsupported, and the same paths are then read one by one with the same
                    // registry.
                    try
                    {
                        return registry.GetValues(
                            compositePaths, defaultValue);
                    }
                    catch (Exception)
                    {
                        multiplesNotSupported = true;
                    }
                }
                // The fallback keeps the order of compositePaths: three paths give a three-element
                // array with each value at its path's index, each read using defaultValue.
                int n = compositePaths.Length;
                object[] valuesToReturn = new object[n];
                for (int i = 0; i < n; i++)
                {
                    valuesToReturn[i] =
                       registry.GetValue(compositePaths[i], defaultValue);
                }
                return valuesToReturn;
            }
        }

        protected override void SetRegistryValue(
            string compositePath, object value, Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind valueType)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                registry.SetValue(compositePath, value, valueType);
            }
        }

        protected override void SetMultipleRegistryValues(Configuration.Storage.RegistryStorageBase.SetValuesEncapsulation[] encapsulatedValues)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                if (!multiplesNotSupported)
                {
                    try
                    {
                        // Splits the wrapped entries into three parallel arrays whose matching
                        // indexes describe one entry.
                        int n = encapsulatedValues.Length;
                        string[] keys = new string[n];
                        object[] values = new object[n];
                        Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind[] valueTypes = new Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind[n];
                        for (int i = 0; i < n; i++)
                        {
                            keys[i] = encapsulatedValues[i].CompositePath;
                            values[i] = encapsulatedValues[i].Value;
                            valueTypes[i] = encapsulatedValues[i].ValueType;
                        }
                        registry.SetValues(keys, values, valueTypes);
                        return;
                    }
                    catch (Exception)
                    {
                        // If SetValues throws, the loop below writes every entry again, one
                        // SetValue call each.
                        multiplesNotSupported = true;
                    }
                }
                foreach (
                    Configuration.Storage.RegistryStorageBase.SetValuesEncapsulation x in
                    encapsulatedValues)
                {
                    registry.SetValue(x.CompositePath, x.Value, x.ValueType);
                }
            }
        }

        protected override void DeleteRegistryValue(string compositePath)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                registry.DeleteValue(compositePath);
            }
        }

        protected override void DeleteMultipleRegistryValues(string[] compositePaths)
        {
            IRegistry registry;
            using (_ServiceFactory.Create(out registry))
            {
                if (!multiplesNotSupported)
                {
                    try
                    {
                        // A throw here sets the shared flag, and the loop below then deletes each
                        // path singly.
                        registry.DeleteValues(compositePaths);
                        return;
                    }
                    catch (Exception)
                    {
                        multiplesNotSupported = true;
                    }
                }
                foreach (string x in compositePaths)
                {
                    registry.DeleteValue(x);
                }
            }
        }
    }
}
