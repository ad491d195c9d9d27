/*
 * Holds one list of update package infos as an OperationResult data contract. The setter is
 * protected, so outside callers set the list only through the constructor; the parameterless
 * constructor leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.Asimov.Update
{
    [Serializable]
    [DataContract(Name = "ApplicableUpdatesData")]
    public class ApplicableUpdatesData : OperationResult
    {
        [DataMember(Name = "PdkUpdates")]
        public List<TorritixUpdatePackageInfo> PdkUpdates { get; protected set; }

        public ApplicableUpdatesData()
        {
        }

        public ApplicableUpdatesData(List<TorritixUpdatePackageInfo> pdkUpdates)
        {
            PdkUpdates = pdkUpdates;
        }
    }
}
