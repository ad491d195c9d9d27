using System;
using System.ServiceModel;
using LocalRegistryValueKind = Torritix.Asimov.Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind;

namespace Torritix.Asimov.Storage
{
    /// <summary>
    /// The contract of the privileged "Storage.Principal" service, which reads and writes registry
    /// values by composite path (hive\key\value name). A missing value reads as defaultValue.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(string[]))]
    public interface IRegistry
    {
        [OperationContract]
        object GetValue(string compositePath, object defaultValue);

        [OperationContract]
        object[] GetValues(string[] compositePaths, object defaultValue);

        [OperationContract]
        void SetValue(string compositePath, object value, LocalRegistryValueKind valueType);

        [OperationContract]
        void SetValues(string[] compositePaths, object[] values, LocalRegistryValueKind[] valueTypes);

        [OperationContract]
        void DeleteValue(string compositePath);

        [OperationContract]
        void DeleteValues(string[] compositePaths);

        [OperationContract]
        void InitSecurity(string mainModuleName, Int64 initialSequence);
    }
}
