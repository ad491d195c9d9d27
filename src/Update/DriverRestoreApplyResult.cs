/*
 * A serializable WCF result type for driver restores, adding no members to ApplyOperationResult.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "DriverRestoreApplyResult")]
    public class DriverRestoreApplyResult : ApplyOperationResult
    {
    }
}
