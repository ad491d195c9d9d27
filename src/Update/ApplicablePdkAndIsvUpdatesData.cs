/*
 * Carries two lists of applicable updates as a serializable data contract derived from
 * OperationResult: package infos under PdkUpdates and IsvDevice entries under IsvUpdates. The
 * parameterless constructor leaves both lists null, and the other constructor stores the given
 * lists as passed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "ApplicablePdkAndIsvUpdatesData")]
    public class ApplicablePdkAndIsvUpdatesData : OperationResult
    {
        [DataMember(Name = "PdkUpdates")]
        public List<TorritixUpdatePackageInfo> PdkUpdates { get; set; }

        [DataMember(Name = "IsvUpdates")]
        public List<IsvDevice> IsvUpdates { get; set; }

        public ApplicablePdkAndIsvUpdatesData()
        {
        }

        public ApplicablePdkAndIsvUpdatesData(List<TorritixUpdatePackageInfo> pdkUpdates, List<IsvDevice> isvUpdates)
        {
            PdkUpdates = pdkUpdates;
            IsvUpdates = isvUpdates;
        }
    }
}
