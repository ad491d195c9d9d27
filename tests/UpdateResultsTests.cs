/*
 * Checks that the update result types survive a DataContractSerializer write and read. Each object
 * is serialized into memory and read back, and then its collection counts, type or reboot flag is
 * compared with what went in.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Torritix.Asimov.Update;
using Xunit;

namespace Torritix.Asimov.Tests
{
    public class UpdateResultsTests
    {
        private static T RoundTrip<T>(T result)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, result);
                // Rewinds the stream, because otherwise ReadObject would start at the end of what
                // was just written.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void ResultsKeepWhatTheyHeldThroughDataContractSerializer()
        {
            ApplicablePdkAndIsvUpdatesData both = RoundTrip(new ApplicablePdkAndIsvUpdatesData(
                new List<TorritixUpdatePackageInfo> { new TorritixUpdatePackageInfo(), new TorritixUpdatePackageInfo() },
                new List<IsvDevice> { new IsvDevice() }));
            Assert.Equal(2, both.PdkUpdates.Count);
            Assert.Single(both.IsvUpdates);

            ApplicableUpdatesData pdk = RoundTrip(new ApplicableUpdatesData(new List<TorritixUpdatePackageInfo> { new TorritixUpdatePackageInfo() }));
            Assert.Single(pdk.PdkUpdates);

            // The serializer is built for the base type ApplyOperationResult, so this checks that
            // the derived type comes back as itself.
            Assert.IsType<UpdatesApplyResult>(RoundTrip<ApplyOperationResult>(new UpdatesApplyResult()));
            Assert.True(RoundTrip(new ApplyOperationResult(true)).IsRebootRequired);
        }
    }
}
