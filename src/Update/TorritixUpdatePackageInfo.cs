using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// One PDK update that applies to this machine.
    /// </summary>
    [Serializable]
    [DataContract(Name = "TorritixUpdatePackageInfo")]
    public class TorritixUpdatePackageInfo
    {
    }
}
