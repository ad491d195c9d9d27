/*
 * A serializable WCF result type for ISV updates, adding nothing to ApplyOperationResult.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "ISVUpdatesApplyResult")]
    public class ISVUpdatesApplyResult : ApplyOperationResult
    {
    }
}
