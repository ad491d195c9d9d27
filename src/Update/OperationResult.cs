using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// The base of the update service's WCF results.
    /// </summary>
    [Serializable]
    [DataContract(Name = "OperationResult")]
    public class OperationResult
    {
    }
}
