/*
 * A serializable WCF result type for extended updates, adding nothing to ApplyOperationResult.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "ExtendedUpdatesApplyResult")]
    public class ExtendedUpdatesApplyResult : ApplyOperationResult
    {
    }
}
