/*
 * Shows the configuration store and the machine checks working end to end, in two phases. The
 * first phase opens the registry service in a ServiceHost and uses RemoteRegistryStorage only
 * inside that using block; the host is disposed when the block ends. The second phase describes
 * one machine by filling the WMI instance lists and setting the Tpm, PlatformAPI and registry
 * state. Only then does it call each LocalSystem check and print what it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Torritix.Asimov.Configuration.RemoteStorage;
using Torritix.Asimov.FrameworkCore.WMI;
using Torritix.Asimov.Interop;
using Torritix.Asimov.Storage;
using Torritix.Asimov.Update;
using Kind = Torritix.Asimov.Configuration.Storage.RegistryStorageBase.LocalRegistryValueKind;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Example
{
    /// <summary>
    /// Keeps configuration values through the stand-in Storage.Principal service, then runs the
    /// LocalSystem checks on a stand-in machine.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = StoragePrincipal.Open(new StoragePrincipal()))
            {
                RemoteRegistryStorage storage = new RemoteRegistryStorage(@"HKLM\SOFTWARE\Torritix\Example");
                storage.SetValue("Greeting", "hello", Kind.String);
                // The three arrays are read in step by index: Retries gets 3 as a DWord and
                // Channel gets "stable" as a string.
                storage.SetValues(new[] { "Retries", "Channel" }, new object[] { 3, "stable" }, new[] { Kind.DWord, Kind.String });
                Print("read Greeting", storage.GetValue("Greeting", "(default)"));
                // The result is an object[] in name order, so this should print "3, stable,
                // (default)": Missing has no value and takes the default.
                Print("read Retries, Channel, Missing", storage.GetValues(new[] { "Retries", "Channel", "Missing" }, "(default)"));
                storage.DeleteValue("Greeting");
                storage.DeleteValues(new[] { "Retries", "Channel" });
                Print("after delete", storage.GetValues(new[] { "Greeting", "Retries", "Channel" }, "(default)"));
            }

            ComputerSystem.Machine.Model = "PowerEdge R740";
            // The Volume and the EncryptableVolume carry the same DeviceID, the way the tests pair
            // a volume with its BitLocker entry. BootVolume marks this volume as the OS volume.
            Volume.Instances.Add(new Volume { DeviceID = @"\\?\Volume{c}\", BootVolume = true });
            // ProtectionStatus 1 with ConversionStatus 1 is a fully encrypted, protected volume,
            // so the BitLocker checks below find protection on.
            EncryptableVolume.Instances.Add(new EncryptableVolume { DeviceID = @"\\?\Volume{c}\", DriveLetter = "C:", ProtectionStatus = 1, ConversionStatus = 1 });
            Tpm.Activated = Tpm.Enabled = Tpm.Owned = true;
            PasswordObject.Instances.Add(new PasswordObject { NameId = "Admin", IsPasswordSet = 1 });
            EnumerationAttribute.Instances.Add(new EnumerationAttribute { AttributeName = "CapsuleFirmwareUpdate", CurrentValue = "Enabled" });
            EnumerationAttribute.Instances.Add(new EnumerationAttribute { AttributeName = "PasswordBypass", CurrentValue = "RebootBypass" });
            PlatformAPI.PowerAdapterOnline = true;
            // The tests show that a 0 here makes CreateSystemRestore return false, so 1 lets it
            // make a point.
            Registry.SetValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval", 1, Microsoft.Win32.RegistryValueKind.DWord);

            bool logged = false;
            Print("CreateSystemRestore", LocalSystem.CreateSystemRestore("Before updates"));
            Print("restore points", SystemRestore.RestorePoints);
            Print("SystemModel", LocalSystem.SystemModel());
            Print("IsServer", LocalSystem.IsServer());
            Print("IsPowerAdapterConnected", LocalSystem.IsPowerAdapterConnected());
            Print("IsBitLockerEnabledOnAnyVolume", LocalSystem.IsBitLockerEnabledOnAnyVolume());
            // logged is passed by ref. The tests show it set to true when no OS volume has
            // protection on.
            Print("IsBitLockerEnabledOnAnyOSVolume", LocalSystem.IsBitLockerEnabledOnAnyOSVolume(ref logged));
            Print("IsBitLockerOperationInProgress", LocalSystem.IsBitLockerOperationInProgress());
            IList<EncryptableVolume> suspended;
            // Suspending sets ProtectionStatus to 0, and re-enabling the returned volumes sets it
            // back to 1. That is why SuspendBitLockerIfEnabled on the next lines still finds
            // protection on.
            Print("SuspendBitLockerOnOSVolume", LocalSystem.SuspendBitLockerOnOSVolume(out suspended));
            Print("ReEnableBitLockerOnOSVolume", LocalSystem.ReEnableBitLockerOnOSVolume(suspended.ToList()));
            Print("SuspendBitLockerIfEnabled", LocalSystem.SuspendBitLockerIfEnabled());
            Print("IsTrustedPlatformModuleUtilized", LocalSystem.IsTrustedPlatformModuleUtilized());
            Print("GetBiosPasswordStatusFromWmi(Admin)", LocalSystem.GetBiosPasswordStatusFromWmi("Admin"));
            Print("GetCapsuleUpdateStatus", LocalSystem.GetCapsuleUpdateStatus());
            Print("GetBypassPasswordStatus", LocalSystem.GetBypassPasswordStatus());
        }

        private static void Print(string label, object result)
        {
            System.Collections.IEnumerable values = result as System.Collections.IEnumerable;
            // A string is also IEnumerable, so without the string test "hello" would print as "h,
            // e, l, l, o". Other collections print joined with commas, and a null result prints as
            // empty.
            Console.WriteLine("{0}: {1}", label, values == null || result is string
                ? result
                : string.Join(", ", values.Cast<object>()));
        }
    }
}
