/*
 * Exercises RemoteRegistryStorage end to end against a StoragePrincipal host. xUnit builds a new
 * instance of the class for each test, so the constructor opens a host and Dispose closes it and
 * deletes the test key tree, leaving nothing behind for the next test. Each test seeds or writes
 * values under one root key, then checks them through the storage or by reading the registry
 * directly. One test swaps in a host whose batch calls fault, to check that the storage records
 * batches as unsupported and still completes each request one value at a time.
 */
using System;
using System.ServiceModel;
using Torritix.Asimov.Configuration.RemoteStorage;
using Torritix.Asimov.Storage;
using Xunit;
using Kind = Torritix.Asimov.Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Tests
{
    /// <summary>
    /// Runs RemoteRegistryStorage against the stand-in Storage.Principal service, hosted at the
    /// address the storage calls.
    /// </summary>
    public sealed class RemoteRegistryStorageTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes the subtree under this path, and direct registry reads build composite
        /// paths from it as the root, a backslash and a value name.
        /// </summary>
        private const string _RootKey = @"HKLM\SOFTWARE\Torritix\Tests";
        private readonly StoragePrincipal _Service = new StoragePrincipal();
        /// <summary>
        /// Built with the root key, so the names passed to the storage are relative value names.
        /// </summary>
        private readonly RemoteRegistryStorage _Storage = new RemoteRegistryStorage(_RootKey);
        /// <summary>
        /// Not readonly, because the fallback test replaces the host partway through.
        /// </summary>
        private ServiceHost _Host;

        public RemoteRegistryStorageTests()
        {
            _Host = StoragePrincipal.Open(_Service);
        }

        public void Dispose()
        {
            _Host.Close();
            // Passing false means a missing subtree, for example after a test that wrote nothing,
            // does not throw.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Torritix\Tests", false);
        }

        private static void Seed(string name, object value)
        {
            // Every seeded value is written as a string kind, whatever object is passed.
            Registry.SetValue(_RootKey + @"\" + name, value, Microsoft.Win32.RegistryValueKind.String);
        }

        [Fact]
        public void GetValueReadsOneValueAndDefaultForMissing()
        {
            Seed("A", "a");
            Assert.Equal("a", _Storage.GetValue("A", "default"));
            Assert.Equal("default", _Storage.GetValue("Missing", "default"));
        }

        [Fact]
        public void GetValuesReadsInTheOrderAsked()
        {
            Seed("A", "a");
            Seed("B", "b");
            // The expected array follows the order of the names asked for, with the default in the
            // slot of the missing name.
            Assert.Equal(new object[] { "b", "default", "a" }, _Storage.GetValues(new[] { "B", "Missing", "A" }, "default"));
        }

        [Fact]
        public void SetValueAndSetValuesWriteUnderTheRootKey()
        {
            _Storage.SetValue("One", 1, Kind.DWord);
            _Storage.SetValues(new[] { "Two", "Three" }, new object[] { "two", 3L }, new[] { Kind.String, Kind.QWord });
            // DWord should come back as an int and QWord as a long, and Assert.Equal compares the
            // boxed types, so a wrong kind fails here.
            Assert.Equal(1, Registry.GetValue(_RootKey + @"\One"));
            Assert.Equal("two", Registry.GetValue(_RootKey + @"\Two"));
            Assert.Equal(3L, Registry.GetValue(_RootKey + @"\Three"));
        }

        [Fact]
        public void DeleteValueAndDeleteValuesRemoveValues()
        {
            Seed("A", "a");
            Seed("B", "b");
            _Storage.DeleteValue("A");
            // AlreadyGone was never written, so this checks that deleting an absent name does not
            // throw.
            _Storage.DeleteValues(new[] { "B", "AlreadyGone" });
            // With null as the default, deleted names read back as null.
            Assert.Equal(new object[] { null, null }, _Storage.GetValues(new[] { "A", "B" }, null));
        }

        [Fact]
        public void BatchCallsThatThrowFallBackToOneValueAtATime()
        {
            // The original _Service is wrapped rather than replaced, so the single-value calls
            // still reach the same service state.
            _Host.Abort();
            _Host = StoragePrincipal.Open(new BatchesThrow(_Service));
            // A private static field, read and reset through reflection.
            var flag = typeof(RemoteRegistryStorage).GetField("multiplesNotSupported", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            try
            {
                _Storage.SetValues(new[] { "A", "B" }, new object[] { "a", "b" }, new[] { Kind.String, Kind.String });
                // The faulting batch call must set the flag, and the next read shows the values
                // were still written.
                Assert.True((bool)flag.GetValue(null));
                Assert.Equal(new object[] { "a", "b" }, _Storage.GetValues(new[] { "A", "B" }, null));
                _Storage.DeleteValues(new[] { "A", "B" });
                Assert.Null(Registry.GetValue(_RootKey + @"\A"));
            }
            finally
            {
                // The flag is shared by the whole process: put it back for the other tests.
                flag.SetValue(null, false);
            }
        }

        [Fact]
        public void InitSecurityReachesTheService()
        {
            RemoteRegistryStorage.InitSecurity("Main.exe", 42);
            // Read straight from the service instance, proving the call crossed the host.
            Assert.Equal("Main.exe", _Service.MainModuleName);
            Assert.Equal(42, _Service.InitialSequence);
        }

        /// <summary>
        /// A service whose batch calls throw, as one without them would.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private sealed class BatchesThrow : IRegistry
        {
            /// <summary>
            /// Single-value and security calls are forwarded here, so state stays in the one
            /// wrapped service.
            /// </summary>
            private readonly IRegistry _Inner;

            public BatchesThrow(IRegistry inner)
            {
                _Inner = inner;
            }

            public object GetValue(string compositePath, object defaultValue)
            {
                return _Inner.GetValue(compositePath, defaultValue);
            }

            public object[] GetValues(string[] compositePaths, object defaultValue)
            {
                // Thrown as a FaultException, which the service returns to the client as a fault.
                throw new FaultException("batch calls not supported");
            }

            public void SetValue(string compositePath, object value, Kind valueType)
            {
                _Inner.SetValue(compositePath, value, valueType);
            }

            public void SetValues(string[] compositePaths, object[] values, Kind[] valueTypes)
            {
                throw new FaultException("batch calls not supported");
            }

            public void DeleteValue(string compositePath)
            {
                _Inner.DeleteValue(compositePath);
            }

            public void DeleteValues(string[] compositePaths)
            {
                throw new FaultException("batch calls not supported");
            }

            public void InitSecurity(string mainModuleName, long initialSequence)
            {
                _Inner.InitSecurity(mainModuleName, initialSequence);
            }
        }
    }
}
