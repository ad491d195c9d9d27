// Stand-in for the privileged Windows service "Storage.Principal", which can't be had here. It
// does the registry work on this machine's registry (Mono's) and is opened in a ServiceHost at the
// address that ServiceFactoryPool gives callers.
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using Torritix.Asimov.ServiceShell.Core;
using LocalRegistryValueKind = Torritix.Asimov.Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Storage
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class StoragePrincipal : IRegistry
    {
        public const string ServiceName = "Storage.Principal";

        public string MainModuleName { get; private set; }
        public Int64 InitialSequence { get; private set; }

        /// <summary>
        /// Opens service in a ServiceHost at the address callers of ServiceName use. Disposing
        /// the host closes it.
        /// </summary>
        public static ServiceHost Open(IRegistry service)
        {
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IRegistry), ServiceFactoryPool.CreateBinding(), ServiceFactoryPool.Address(ServiceName));
            host.Open();
            return host;
        }

        public object GetValue(string compositePath, object defaultValue)
        {
            return Registry.GetValue(compositePath, defaultValue);
        }

        public object[] GetValues(string[] compositePaths, object defaultValue)
        {
            return compositePaths.Select(path => Registry.GetValue(path, defaultValue)).ToArray();
        }

        public void SetValue(string compositePath, object value, LocalRegistryValueKind valueType)
        {
            Registry.SetValue(compositePath, value, (RegistryValueKind)valueType);
        }

        public void SetValues(string[] compositePaths, object[] values, LocalRegistryValueKind[] valueTypes)
        {
            for (int i = 0; i < compositePaths.Length; i++)
            {
                SetValue(compositePaths[i], values[i], valueTypes[i]);
            }
        }

        public void DeleteValue(string compositePath)
        {
            Registry.DeleteValue(compositePath);
        }

        public void DeleteValues(string[] compositePaths)
        {
            foreach (string path in compositePaths)
            {
                DeleteValue(path);
            }
        }

        public void InitSecurity(string mainModuleName, Int64 initialSequence)
        {
            MainModuleName = mainModuleName;
            InitialSequence = initialSequence;
        }
    }
}
