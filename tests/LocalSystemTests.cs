/*
 * Checks each LocalSystem method against machine states that the tests set up through static lists
 * and fields. xUnit builds a new instance for each test, so the constructor clears the four
 * instance lists and turns system restore back on before every test. Tpm, PlatformAPI,
 * ComputerSystem.Machine, SystemRestore.Rejects and SystemRestore.RestorePoints are not reset
 * there. A test that depends on them sets them itself, or compares against a count it took at the
 * start.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Torritix.Asimov.FrameworkCore.WMI;
using Torritix.Asimov.Interop;
using Torritix.Asimov.Update;
using Xunit;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Tests
{
    /// <summary>
    /// Runs LocalSystem's checks on a machine that each test describes through the stand-ins.
    /// The stand-ins' state is static, so these tests share one class and run one at a time.
    /// </summary>
    public class LocalSystemTests
    {
        /// <summary>
        /// A 0 in this value turns system restore off, so CreateSystemRestore returns false.
        /// </summary>
        private const string _EnabledPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval";
        /// <summary>
        /// This is the same key and value that SystemRestore reads; registry names ignore case, so
        /// "Software" and "SOFTWARE" match.
        /// </summary>
        private const string _FrequencyPath = @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\SystemRestorePointCreationFrequency";

        public LocalSystemTests()
        {
            Volume.Instances.Clear();
            EncryptableVolume.Instances.Clear();
            PasswordObject.Instances.Clear();
            EnumerationAttribute.Instances.Clear();
            // This is reset for every test because the restore test leaves it at 0.
            Registry.SetValue(_EnabledPath, 1, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The Volume and its EncryptableVolume share DeviceID, so boot marks that encryptable
        /// volume as an OS volume.
        /// </summary>
        private static EncryptableVolume AddVolume(string letter, bool boot, uint protection, uint conversion)
        {
            Volume.Instances.Add(new Volume { DeviceID = letter, BootVolume = boot });
            EncryptableVolume volume = new EncryptableVolume { DeviceID = letter, DriveLetter = letter, ProtectionStatus = protection, ConversionStatus = conversion };
            EncryptableVolume.Instances.Add(volume);
            return volume;
        }

        [Fact]
        public void CreateSystemRestoreMakesRestorePointsAndPutsTheFrequencyBack()
        {
            // With 1440 minutes, SystemRestore only makes another point once a day has passed
            // since the last one.
            Registry.SetValue(_FrequencyPath, 1440, RegistryValueKind.DWord);
            // RestorePoints keeps growing across tests, so only the points after this count are
            // compared.
            int before = SystemRestore.RestorePoints.Count;
            Assert.True(LocalSystem.CreateSystemRestore("first"));
            // A frequency of 1440 would skip the second one: it is 0 during the call.
            Assert.True(LocalSystem.CreateSystemRestore("second"));
            Assert.Equal(new[] { "first", "second" }, SystemRestore.RestorePoints.Skip(before));
            // The frequency reads 1440 again after the calls, so the value was put back.
            Assert.Equal(1440, Registry.GetValue(_FrequencyPath));

            // Rejects is cleared again straight after the call so it does not make later tests
            // fail.
            SystemRestore.Rejects = true;
            Assert.False(LocalSystem.CreateSystemRestore("rejected"));
            SystemRestore.Rejects = false;
            // Even a rejected request leaves the frequency as it was.
            Assert.Equal(1440, Registry.GetValue(_FrequencyPath));

            // With no frequency value before the call, none must be left behind afterwards.
            Registry.DeleteValue(_FrequencyPath);
            Assert.True(LocalSystem.CreateSystemRestore("third"));
            Assert.Null(Registry.GetValue(_FrequencyPath));

            // With restore turned off, the call fails and adds no point, so "third" stays the last
            // one.
            Registry.SetValue(_EnabledPath, 0, RegistryValueKind.DWord);
            Assert.False(LocalSystem.CreateSystemRestore("disabled"));
            Assert.Equal("third", SystemRestore.RestorePoints.Last());
        }

        [Fact]
        public void SystemModelAndIsServerReadTheModel()
        {
            // Machine is the one shared instance, so tests change its Model and never swap the
            // object.
            ComputerSystem.Machine.Model = "PowerEdge R740";
            Assert.Equal("PowerEdge R740", LocalSystem.SystemModel());
            Assert.True(LocalSystem.IsServer());
            ComputerSystem.Machine.Model = "Latitude 7490";
            Assert.False(LocalSystem.IsServer());

            // SetClassForTest(true) makes IsServer true whatever the model is. SetClassForTest()
            // makes SystemModel return "TestModel". No other test here reads either method.
            LocalSystem.SetClassForTest(true);
            Assert.True(LocalSystem.IsServer());
            LocalSystem.SetClassForTest();
            Assert.Equal("TestModel", LocalSystem.SystemModel());
        }

        [Fact]
        public void IsPowerAdapterConnectedReportsThePowerState()
        {
            // Only the connected case is checked.
            PlatformAPI.PowerAdapterOnline = true;
            Assert.True(LocalSystem.IsPowerAdapterConnected());
        }

        [Fact]
        public void BitLockerEnabledChecksAnyVolumeAndOnlyOSVolumes()
        {
            // C: is the boot volume but has protection off; D: is encrypted with protection on but
            // is not a boot volume. So the any-volume check is true and the OS-volume check is
            // false.
            AddVolume("C:", true, 0, 0);
            AddVolume("D:", false, 1, 1);
            bool logged = false;
            Assert.True(LocalSystem.IsBitLockerEnabledOnAnyVolume());
            Assert.False(LocalSystem.IsBitLockerEnabledOnAnyOSVolume(ref logged));
            Assert.True(logged);
        }

        [Fact]
        public void IsBitLockerOperationInProgressSeesAConversionButNotALockedVolume()
        {
            // ConversionStatus 2 means encrypting, so an operation is in progress. Once the volume
            // is locked, GetConversionStatus returns 0x80310000 and the volume no longer counts.
            EncryptableVolume volume = AddVolume("C:", true, 1, 2);
            Assert.True(LocalSystem.IsBitLockerOperationInProgress());
            volume.IsLocked = true;
            Assert.False(LocalSystem.IsBitLockerOperationInProgress());
        }

        [Fact]
        public void SuspendAndReEnableBitLockerOnOSVolume()
        {
            // Protected and fully encrypted, so suspending gives back just this volume with
            // ProtectionStatus 0. Re-enabling it restores 1.
            EncryptableVolume volume = AddVolume("C:", true, 1, 1);
            IList<EncryptableVolume> suspended;
            Assert.True(LocalSystem.SuspendBitLockerOnOSVolume(out suspended));
            Assert.Equal(new[] { volume }, suspended);
            Assert.Equal(0u, volume.ProtectionStatus);
            Assert.True(LocalSystem.ReEnableBitLockerOnOSVolume(suspended.ToList()));
            Assert.Equal(1u, volume.ProtectionStatus);
        }

        [Fact]
        public void LockedVolumeIsNotSuspendedAndAResumeErrorMakesReEnableFalse()
        {
            // On a locked volume DisableKeyProtectors returns 0x80310000, so suspend reports false
            // and the returned list is empty.
            EncryptableVolume locked = AddVolume("C:", true, 1, 1);
            locked.IsLocked = true;
            IList<EncryptableVolume> suspended;
            Assert.False(LocalSystem.SuspendBitLockerOnOSVolume(out suspended));
            Assert.Empty(suspended);

            // Not encrypted counts as nothing to enable; locked is an error.
            EncryptableVolume decrypted = new EncryptableVolume { DeviceID = "D:" };
            // ConversionStatus defaults to 0, so EnableKeyProtectors returns 0x80310008.
            Assert.True(LocalSystem.ReEnableBitLockerOnOSVolume(new List<EncryptableVolume> { decrypted }));
            // The locked volume returns 0x80310000, which makes the result false even though a
            // volume follows it.
            Assert.False(LocalSystem.ReEnableBitLockerOnOSVolume(new List<EncryptableVolume> { locked, decrypted }));
        }

        [Fact]
        public void SuspendBitLockerIfEnabledSkipsAConversionInProgress()
        {
            // ConversionStatus 3 means decrypting, so nothing is suspended and protection stays at
            // 1 until the conversion reads 1.
            EncryptableVolume volume = AddVolume("C:", true, 1, 3);
            Assert.False(LocalSystem.SuspendBitLockerIfEnabled());
            Assert.Equal(1u, volume.ProtectionStatus);
            volume.ConversionStatus = 1;
            Assert.True(LocalSystem.SuspendBitLockerIfEnabled());
            Assert.Equal(0u, volume.ProtectionStatus);
        }

        [Fact]
        public void IsTrustedPlatformModuleUtilizedNeedsActivatedEnabledAndOwned()
        {
            // All three flags must be true; clearing any single one, here Owned, gives false.
            Tpm.Activated = Tpm.Enabled = Tpm.Owned = true;
            Assert.True(LocalSystem.IsTrustedPlatformModuleUtilized());
            Tpm.Owned = false;
            Assert.False(LocalSystem.IsTrustedPlatformModuleUtilized());
        }

        [Fact]
        public void GetBiosPasswordStatusFromWmiFindsThePasswordType()
        {
            // The lookup goes by NameId. IsPasswordSet 1 gives PasswordSet, 0 gives
            // PasswordNotSet, and a NameId with no entry gives Unknown.
            PasswordObject.Instances.Add(new PasswordObject { NameId = "Admin", IsPasswordSet = 1 });
            PasswordObject.Instances.Add(new PasswordObject { NameId = "System", IsPasswordSet = 0 });
            Assert.Equal(BiosPasswordStatus.PasswordSet, LocalSystem.GetBiosPasswordStatusFromWmi("Admin"));
            Assert.Equal(BiosPasswordStatus.PasswordNotSet, LocalSystem.GetBiosPasswordStatusFromWmi("System"));
            Assert.Equal(BiosPasswordStatus.Unknown, LocalSystem.GetBiosPasswordStatusFromWmi("HardDisk"));
        }

        [Fact]
        public void CapsuleUpdateAndBypassPasswordReadTheBiosAttributes()
        {
            // Each attribute is found by AttributeName, and its CurrentValue text is matched to
            // the enum member of the same name.
            EnumerationAttribute.Instances.Add(new EnumerationAttribute { AttributeName = "CapsuleFirmwareUpdate", CurrentValue = "Disabled" });
            EnumerationAttribute.Instances.Add(new EnumerationAttribute { AttributeName = "PasswordBypass", CurrentValue = "ResumeBypass" });
            Assert.Equal(CapsuleUpdate.Disabled, LocalSystem.GetCapsuleUpdateStatus());
            Assert.Equal(BypassPassword.ResumeBypass, LocalSystem.GetBypassPasswordStatus());

            EnumerationAttribute.Instances.Clear();
            // "Sometimes" matches no BypassPassword member, so the result is Unknown. After the
            // Clear there is no CapsuleFirmwareUpdate attribute either, so capsule update reads
            // Unknown too.
            EnumerationAttribute.Instances.Add(new EnumerationAttribute { AttributeName = "PasswordBypass", CurrentValue = "Sometimes" });
            Assert.Equal(BypassPassword.Unknown, LocalSystem.GetBypassPasswordStatus());
            Assert.Equal(CapsuleUpdate.Unknown, LocalSystem.GetCapsuleUpdateStatus());
        }
    }
}
