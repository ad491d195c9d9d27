/*
 * Static helpers that read and change local machine state before updates are applied: creating a
 * System Restore point, reading the computer model, power and TPM state, reading BIOS password and
 * attribute values from WMI, and detecting, suspending and resuming BitLocker on boot volumes. The
 * model comes from a ComputerSystem instance cached in a static field when the type is first used.
 * SetClassForTest clears that instance so the model getters return fixed names. Restore-point
 * creation temporarily rewrites a registry value and puts it back afterwards.
 * SuspendBitLockerIfEnabled chains the BitLocker checks in a set order: no conversion in progress,
 * then protection on, then suspend.
 */
using Torritix.Asimov.FrameworkCore.Storage;
using Torritix.Asimov.FrameworkCore.WMI;
using Torritix.Asimov.Interop;
using Torritix.Asimov.Logger;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Update
{
    public class LocalSystem
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LocalSystem));
        /// <summary>
        /// Single() requires exactly one ComputerSystem instance; with none or several it throws
        /// while the type is being initialized, and then any use of this class fails.
        /// SetClassForTest later replaces this with null.
        /// </summary>
        private static ComputerSystem _System = ComputerSystem.GetInstances().Cast<ComputerSystem>().Single();
        /// <summary>
        /// CreateSystemRestore records whether this value exists and what it holds, overwrites it
        /// with 0, and restores it around restore-point creation.
        /// </summary>
        private const string _SystemRestoreFrequencyValuePath = @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\SystemRestorePointCreationFrequency";
        /// <summary>
        /// Read by IsSystemRestoreEnabled, where only a value of exactly 1 counts as enabled.
        /// </summary>
        private const string _SystemRestoreEnabledValuePath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval";

        private const string ATTRIBUTE_NAME = "AttributeName";
        private const string CURRENT_VALUE = "CurrentValue";
        private const string CAPSULE_FIRMWARE_UPDATE = "CapsuleFirmwareUpdate";
        private const string PASSWORD_BYPASS = "PasswordBypass";
        /// <summary>
        /// Consulted only by GetModel when _System is null, which happens only after
        /// SetClassForTest.
        /// </summary>
        private static bool _isServer = false;

        /// <summary>
        /// Returns true only when System Restore is enabled and both the begin and end nested calls
        /// succeed. Every failure, including any exception from the registry or from the restore
        /// calls, is logged and reported as false.
        /// </summary>
        public static bool CreateSystemRestore(string restorePointName)
        {
            try
            {
                // check if system restore is enabled.
                if (!IsSystemRestoreEnabled())
                {
                    _Logger.Info("System Restore is disabled");
                    return false;
                }

                // Whether the value existed decides how it is put back later: rewritten with its
                // old content, or deleted again.
                var hasRestoreFrequencyValue = Registry.GetValue(_SystemRestoreFrequencyValuePath) != null;

                // To create a system restore point by passing restore point creation check.
                var oldRestoreFrequency = SaveCurrentRestoreFrequency(hasRestoreFrequencyValue);

                // This inner try ensures the frequency value is restored whatever happens while
                // the point is created; the outer catch only turns exceptions into false.
                try
                {
                    // Create a system restore point.
                    if (!SystemRestore.CreateRestorePoint(restorePointName, SystemRestore.SystemRestoreEventType.BEGIN_NESTED_SYSTEM_CHANGE, SystemRestore.SystemRestorePointType.APPLICATION_INSTALL))
                    {
                        // When the begin call fails, the end call is skipped, so no nested change
                        // is closed.
                        return false;
                    }

                    // End system change that includes driver installation.
                    if (!SystemRestore.CreateRestorePoint(restorePointName, SystemRestore.SystemRestoreEventType.END_NESTED_SYSTEM_CHANGE, SystemRestore.SystemRestorePointType.APPLICATION_INSTALL))
                    {
                        return false;
                    }
                }
                finally
                {
                    // Restore the previous restore point creation frequency, also when a call
                    // fails or throws.
                    RestoreCurrentRestoreFrequency(hasRestoreFrequencyValue, oldRestoreFrequency);
                }

                return true;
            }
            catch (Exception e)
            {
                _Logger.Error(e.ToString(), e);
                return false;
            }
        }

        #region Registry Settings in private section
        /// <summary>
        /// Both branches write 0 to the frequency value, but only the branch for an existing value
        /// first reads its old content, so the return is 0 when nothing existed. For example, an
        /// existing 5 is returned as 5 and replaced by 0.
        /// </summary>
        private static int SaveCurrentRestoreFrequency(bool hasRestoreFrequencyValue)
        {
            int oldRestoreFrequency = 0;
            if (hasRestoreFrequencyValue)
            {
                oldRestoreFrequency = (int)Registry.GetValue(_SystemRestoreFrequencyValuePath, 0);
                Registry.SetValue(_SystemRestoreFrequencyValuePath, 0, RegistryValueKind.DWord);
            }
            else
            {
                // Disable the restore point creation check.
                Registry.SetValue(_SystemRestoreFrequencyValuePath, 0, RegistryValueKind.DWord);
            }

            return oldRestoreFrequency;
        }

        private static bool IsSystemRestoreEnabled()
        {
            // A missing value becomes 0 and so counts as disabled. A non-integer value makes the
            // cast throw, and CreateSystemRestore catches that.
            return ((int)(Registry.GetValue(_SystemRestoreEnabledValuePath) ?? 0) == 1);
        }

        /// <summary>
        /// Undoes SaveCurrentRestoreFrequency. With hasRestoreFrequencyValue true, the saved number
        /// is written back (5 goes back to 5); otherwise the 0 written earlier is deleted so the
        /// value is absent again.
        /// </summary>
        private static void RestoreCurrentRestoreFrequency(bool hasRestoreFrequencyValue, int oldRestoreFrequency)
        {
            if (hasRestoreFrequencyValue)
            {
                Registry.SetValue(_SystemRestoreFrequencyValuePath, oldRestoreFrequency, RegistryValueKind.DWord);
            }
            else
            {
                // Restore the previous restore point creation check.
                Registry.DeleteValue(_SystemRestoreFrequencyValuePath);
            }
        }
        #endregion

        /// <summary>
        /// Logs the model on every call, including each call made through IsServer.
        /// </summary>
        public static string SystemModel()
        {
            var modelNumber = GetModel();
            _Logger.Info($"SystemModelNumber [{modelNumber}]");

            return modelNumber;
        }

        public static bool IsServer()
        {
            // Case-insensitive substring match against the model name. After SetClassForTest(true)
            // the fixed server model name matches; after SetClassForTest(false) the fixed default
            // name does not.
            return Regex.IsMatch(SystemModel(), @"poweredge", RegexOptions.IgnoreCase);
        }

        public static bool IsPowerAdapterConnected()
        {
            var isConnected = PlatformAPI.IsSystemPluggedIn();

            // False covers both a disconnected adapter and a status the platform call could not
            // determine, as the log text shows.
            _Logger.Info(isConnected ? @"Power Adapter Status [Online]" : @"Power Adapter Status [Offline or Unknown]");

            return isConnected;
        }

        /// <summary>
        /// Checks every encryptable volume, not only boot volumes, and stops at the first one whose
        /// protection status is 1 or 2. There is no catch here, unlike the OS-volume checks, so WMI
        /// exceptions reach the caller.
        /// </summary>
        public static bool IsBitLockerEnabledOnAnyVolume()
        {
            var isBitLockerEnabled = false;
            var volumeCollection = EncryptableVolume.GetInstances().Cast<EncryptableVolume>();
            foreach (var localvolume in volumeCollection)
            {
                var protectionStatus = new uint();
                localvolume.GetProtectionStatus(out protectionStatus);
                if (protectionStatus == 1 || protectionStatus == 2)
                {
                    isBitLockerEnabled = true;
                    break;
                }
            }
            _Logger.Info(isBitLockerEnabled ? "BitLocker is Enabled on at least one drive" : "BitLocker is Disabled");
            return isBitLockerEnabled;
        }

        /// <summary>
        /// Counts boot volumes whose protection status is 1 or 2. The ref flag makes the summary
        /// line log once per flag variable: the first call with false logs and sets it true, and
        /// later calls with the same variable stay silent. Exceptions are logged and rethrown.
        /// </summary>
        public static bool IsBitLockerEnabledOnAnyOSVolume(ref bool isBitlockerStatusLogged)
        {
            var encryptedVolumes = new List<EncryptableVolume>();
            try
            {
                var osVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume.Equals(true));

                // The join is deferred, so both WMI enumerations actually run inside the foreach
                // below, and their exceptions land in this try.
                var encryptableOSVolumes = from encryptedvolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                                           join osVolume in osVolumes on encryptedvolume.DeviceID equals osVolume.DeviceID
                                           select encryptedvolume;

                foreach (var localvolume in encryptableOSVolumes)
                {
                    var protectionStatus = new uint();
                    localvolume.GetProtectionStatus(out protectionStatus);

                    if (protectionStatus == 1 || protectionStatus == 2)
                    {
                        encryptedVolumes.Add(localvolume);
                    }
                }

                if (!isBitlockerStatusLogged)
                {
                    if (encryptedVolumes.Any())
                        _Logger.Info($"BitLocker is enabled on at least [{encryptedVolumes.Count}] OS volume(s)");
                    else
                        _Logger.Info("Bitlocker is not enabled on any OS volume");
                    isBitlockerStatusLogged = true;
                }

                // The result depends only on the volumes found, never on the logging flag.
                return encryptedVolumes.Any();

            }
            catch (Exception e)
            {
                _Logger.Error("Error while checking if Bitlocker is enabled on any OS Volumes.");
                _Logger.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks if Bitlocker operation is in progress.
        /// Bitlocker operation includes encryption or decryption or protector state(disabled, enable protectors)
        /// </summary>
        /// <returns></returns>
        public static bool IsBitLockerOperationInProgress()
        {
            // A volume is collected only when its conversion-status call returns 0 and its flags
            // are 2 or 3. A locked volume or any other return code is logged but not counted, so
            // such results never report work in progress. Exceptions are logged and rethrown.
            var encryptedVolumesWithOpInProgress = new List<EncryptableVolume>();
            try
            {
                var osVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume.Equals(true));

                var encryptableOSVolumes = from encryptedvolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                                           join osVolume in osVolumes on encryptedvolume.DeviceID equals osVolume.DeviceID
                                           select encryptedvolume;

                foreach (var volume in encryptableOSVolumes)
                {
                    var encryptionFlags = new uint();
                    var encryptionPercentage = new uint();
                    var encryptionMethod = new uint();
                    var encryptionStartOffset = new uint();
                    var encryptionEndOffset = new uint();
                    // Only the flags output decides the outcome; the percentage, method and
                    // offsets are read but not used.
                    var result = volume.GetConversionStatus(0, out encryptionFlags, out encryptionPercentage, out encryptionMethod,
                                                             out encryptionStartOffset, out encryptionEndOffset);

                    if (result == 0)
                    {
                        if (encryptionFlags == 2 || encryptionFlags == 3)
                        {
                            _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                                ? $"BitLocker activity is detected for Volume [{volume.DriveLetter}]"
                                : $"BitLocker activity is detected for DeviceID [{volume.DeviceID}]");
                            encryptedVolumesWithOpInProgress.Add(volume);
                        }
                        else
                        {
                            _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                                ? $"BitLocker activity is not detected for Volume [{volume.DriveLetter}]"
                                : $"BitLocker activity is not detected for DeviceID [{volume.DeviceID}]");
                        }

                    }
                    else if (result == 0x80310000)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                            ? $"BitLocker has a locked volume for {volume.DriveLetter}"
                            : $"BitLocker has is has a locked DeviceID {volume.DeviceID}");
                    }
                    else
                    {
                        _Logger.Warn($"Warning unable to check if BitLocker operation is in progress. BitLocker has return code: {result}");
                    }
                }

                return encryptedVolumesWithOpInProgress.Any();

            }
            catch (Exception e)
            {
                _Logger.Error("Error while checking if Bitlocker Operation is in progress.");
                _Logger.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns true when protectors were disabled on at least one protected boot volume, and
        /// fills the out list with exactly those volumes. Locked volumes and other failed calls are
        /// logged and left out. Exceptions are logged and rethrown.
        /// </summary>
        public static bool SuspendBitLockerOnOSVolume(out IList<EncryptableVolume> bitLockerOsVolumes)
        {
            var retVal = false;
            bitLockerOsVolumes = new List<EncryptableVolume>();
            try
            {
                var osVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume.Equals(true));

                var encryptableOSVolumes = from encryptedvolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                                           join osVolume in osVolumes on encryptedvolume.DeviceID equals osVolume.DeviceID
                                           select encryptedvolume;

                foreach (var volume in encryptableOSVolumes)
                {
                    var protectionStatus = new uint();
                    volume.GetProtectionStatus(out protectionStatus);

                    if (protectionStatus == 1 || protectionStatus == 2)
                    {
                        // Only a result of 0 counts as a successful suspension for this volume.
                        var disableResult = volume.DisableKeyProtectors(1);

                        if (disableResult == 0)
                        {
                            _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                                ? $"BitLocker has been suspended for volume for {volume.DriveLetter}"
                                : $"BitLocker has been suspended for DeviceID {volume.DeviceID}");
                            retVal = true;
                            bitLockerOsVolumes.Add(volume);
                        }
                        else if (disableResult == 0x80310000)
                        {
                            _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                                ? $"BitLocker has a locked volume for {volume.DriveLetter}"
                                : $"BitLocker has is has a locked DeviceID {volume.DeviceID}");
                        }
                        else
                        {
                            _Logger.Warn($"Unable to suspend BitLocker. Return code: {disableResult}");
                        }
                    }
                }

                return retVal;

            }
            catch (Exception e)
            {
                _Logger.Info("Error while Suspending BitLocker On OSVolume");
                _Logger.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Resumes protectors on listed volumes whose status is 0 or 2, such as the list filled by
        /// SuspendBitLockerOnOSVolume. The result stays true for an empty list and for the
        /// no-protectors and not-enabled codes, and turns false only for any other nonzero code. A
        /// null list throws at the foreach, and WMI exceptions are not caught.
        /// </summary>
        public static bool ReEnableBitLockerOnOSVolume(List<EncryptableVolume> bitLockerOsVolumes)
        {
            var retVal = true;

            foreach (var volume in bitLockerOsVolumes)
            {
                var protectionStatus = new uint();
                volume.GetProtectionStatus(out protectionStatus);
                // Volumes already reporting status 1 are skipped and do not affect the result.
                if (protectionStatus == 0 || protectionStatus == 2)
                {
                    var enableResult = volume.EnableKeyProtectors();

                    if (enableResult == 0)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                            ? $"BitLocker protection is resumed for volume  {volume.DriveLetter}"
                            : $"BitLocker protection is resumed for DeviceID {volume.DeviceID}");
                    }
                    else if (enableResult == 0x80310007)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                            ? $"No key protectors exist for volume {volume.DriveLetter}"
                            : $"No key protectors exist for DeviceID {volume.DeviceID}");
                    }
                    else if (enableResult == 0x80310008)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter)
                            ? $"Bitlocker is not enabled for volume {volume.DriveLetter}"
                            : $"Bitlocker is not enabled for DeviceID {volume.DeviceID}");
                    }
                    else
                    {
                        _Logger.Warn($"Failed to resume BitLocker protection. Return code: {enableResult}");
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// The order matters: a volume in mid-conversion stops the attempt before anything changes,
        /// then protection must be on, and only then are protectors disabled. False means nothing
        /// was needed, suspension failed or an exception occurred, and callers cannot tell which.
        /// </summary>
        public static bool SuspendBitLockerIfEnabled()
        {
            try
            {
                if (IsBitLockerOperationInProgress())
                {
                    _Logger.Info("BitLocker operation is in progress, cannot suspend bitlocker");
                    return false;
                }

                // A fresh flag on each call, so the enabled-status summary is logged once per call
                // here.
                var isBitlockerStatusLogged = false;

                if (!IsBitLockerEnabledOnAnyOSVolume(ref isBitlockerStatusLogged))
                {
                    _Logger.Info("BitLocker is not enabled on any OS volume, no need to suspend BitLocker");
                    return false;
                }

                // The list of suspended volumes is discarded, so nothing in this method resumes
                // them.
                if (SuspendBitLockerOnOSVolume(out var _))
                {
                    _Logger.Info("Bitlocker protection suspended, will get re-enabled after reboot");
                    return true;
                }

                _Logger.Info("Unable to suspend BitLocker protection");
                return false;
            }
            catch (Exception e)
            {
                // if WMI service is not reachable
                _Logger.Error($"Error while SuspendBitLockerIsEnabled {e}");
                return false;
            }
        }

        /// <summary>
        /// To check if TPM is Activated, Enabled and Ready to use
        /// </summary>
        /// <returns></returns>
        public static bool IsTrustedPlatformModuleUtilized()
        {
            // True only when the activated, enabled and owned outputs all come back true.
            var isTrustedPlatformModuleEnabled = false;
            Tpm tpm = new Tpm();
            bool isActivated;
            tpm.IsActivated(out isActivated);
            bool isEnabled;
            tpm.IsEnabled(out isEnabled);
            bool isOwned;
            tpm.IsOwned(out isOwned);

            if (isActivated && isEnabled && isOwned)
            {
                isTrustedPlatformModuleEnabled = true;
            }
            return isTrustedPlatformModuleEnabled;
        }

        private static string GetModel()
        {
            // Once SetClassForTest has cleared _System, _isServer picks between two fixed names;
            // otherwise the cached instance's Model is returned.
            if (_System == null && _isServer)
            {
                return "PoweredgeTestModel";
            }
            else if (_System != null)
            {
                return _System.Model;
            }
            return "TestModel";
        }

        /// <summary>
        /// Returns the cached instance's ChassisSKUNumber, or a fixed name once SetClassForTest has
        /// cleared _System.
        /// </summary>
        private static string GetSystemSkuNumber()
        {
            if (_System != null)
            {
                return _System.ChassisSKUNumber;
            }
            return "TestSku";
        }

        /// <summary>
        /// Clearing _System does not rerun the static initializer, and no code in this class
        /// assigns the cached instance again, so the fixed names stay in effect for the rest of the
        /// process.
        /// </summary>
        public static void SetClassForTest(bool isServer = false)
        {
            _System = null;
            _isServer = isServer;
        }

        /// <summary>
        ///   Gets the BIOS Password Status based of the password type
        /// </summary>
        /// <param name="passwordType">Specifies the BIOS password type.</param>
        /// <returns> <see cref="BiosPasswordStatus"/> value.</returns>
        public static BiosPasswordStatus GetBiosPasswordStatusFromWmi(string passwordType)
        {
            // The first instance whose NameId equals passwordType exactly (case-sensitive) decides
            // the result. An exception on one instance is logged and the scan moves on. Unknown is
            // returned when no instance matches or the enumeration itself fails.
            BiosPasswordStatus passwordStatus = BiosPasswordStatus.Unknown;
            try
            {
                var passwordObject = PasswordObject.GetInstances();
                foreach (PasswordObject instance in passwordObject)
                {
                    try
                    {
                        if (instance.NameId != passwordType)
                        {
                            continue;
                        }
                        return GetPasswordStatus(instance);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("Unable to get Password Set value from WMI class instance", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to get Password Set value from WMI class", ex);
            }

            return passwordStatus;
        }

        /// <summary>
        ///   Gets the CapsuleFirmwareUpdate status from WMI Enumeration attributes.
        /// </summary>
        /// <returns></returns>
        public static CapsuleUpdate GetCapsuleUpdateStatus()
        {
            try
            {
                // Returns the first attribute named CapsuleFirmwareUpdate (in any case) whose
                // CurrentValue parses into the enum, with case ignored. A matching name with an
                // unparsable value does not stop the scan. Enum.TryParse also accepts numeric
                // text, so "7" yields the value 7 even when no member has it.
                var enumerationAttributeObject = EnumerationAttribute.GetInstances();
                foreach (EnumerationAttribute instance in enumerationAttributeObject)
                {
                    try
                    {
                        var attributeName = instance.AttributeName;

                        var currValue = instance.CurrentValue;
                        if (CAPSULE_FIRMWARE_UPDATE.Equals(attributeName, StringComparison.OrdinalIgnoreCase)
                            && Enum.TryParse(currValue, true, out CapsuleUpdate capsuleUpdateOption))
                        {
                            return capsuleUpdateOption;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors on one attribute are logged, and the loop continues with the next
                        // attribute.
                        _Logger.Error($"Error fetching property: {instance?.DisplayName} of EnumerationAttribute class", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to get the CapsuleFirmwareUpdate wmi class instance", ex);
            }
            return CapsuleUpdate.Unknown;
        }

        /// <summary>
        ///   Gets the PasswordBypass status from WMI Enumeration attributes.
        /// </summary>
        /// <returns></returns>
        public static BypassPassword GetBypassPasswordStatus()
        {
            try
            {
                // Runs the same scan as GetCapsuleUpdateStatus, but for the PasswordBypass
                // attribute and the BypassPassword enum. Unknown is returned when no attribute
                // matches or the enumeration fails.
                var enumerationAttributeObject = EnumerationAttribute.GetInstances();
                foreach (EnumerationAttribute instance in enumerationAttributeObject)
                {
                    try
                    {
                        var attributeName = instance.AttributeName;
  
                        var currValue = instance.CurrentValue;
                        if (PASSWORD_BYPASS.Equals(attributeName, StringComparison.OrdinalIgnoreCase)
                            && Enum.TryParse(currValue, true, out BypassPassword bypassPasswordOption))
                        {
                            return bypassPasswordOption;
                        }
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error($"Error fetching property: {instance?.DisplayName} of EnumerationAttribute class", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to get the PasswordBypass wmi class instance", ex);
            }
            return BypassPassword.Unknown;
        }

        /// <summary>
        /// Maps IsPasswordSet: 0 gives PasswordNotSet, 1 gives PasswordSet, and any other value,
        /// such as 2, gives Unknown, as does a null instance.
        /// </summary>
        private static BiosPasswordStatus GetPasswordStatus(PasswordObject instance)
        {
            BiosPasswordStatus biosPasswordStatus = BiosPasswordStatus.Unknown;
            if(instance != null)
            {
                switch (instance.IsPasswordSet)
                {
                    case 0: return BiosPasswordStatus.PasswordNotSet;
                    case 1: return BiosPasswordStatus.PasswordSet;
                    default: return BiosPasswordStatus.Unknown;
                }
            }
            return biosPasswordStatus;
        }
    }
}
