/*
 * A serializable WCF result type for updates, adding nothing to ApplyOperationResult.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "UpdatesApplyResult")]
    public class UpdatesApplyResult : ApplyOperationResult
    {
    }
}
