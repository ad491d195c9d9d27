using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// One device with an ISV update that applies to it.
    /// </summary>
    [Serializable]
    [DataContract(Name = "IsvDevice")]
    public class IsvDevice
    {
    }
}
