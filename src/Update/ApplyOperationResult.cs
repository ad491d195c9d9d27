/*
 * Records whether a reboot is needed as the base apply result. The KnownType attributes let the
 * data-contract serializer accept the four listed derived result types wherever this type is
 * declared. The parameterless constructor leaves the flag false.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [KnownType(typeof(DriverRestoreApplyResult))]
    [KnownType(typeof(UpdatesApplyResult))]
    [KnownType(typeof(ISVUpdatesApplyResult))]
    [KnownType(typeof(ExtendedUpdatesApplyResult))]
    [DataContract(Name = "ApplyOperationResult")]
    [Serializable]
    public class ApplyOperationResult : OperationResult
    {
        [DataMember(Name = "IsRebootRequired")]
        public bool IsRebootRequired { get; protected set; }

        public ApplyOperationResult() { }

        public ApplyOperationResult(bool isRebootRequired)
        {
            IsRebootRequired = isRebootRequired;
        }
    }
}
