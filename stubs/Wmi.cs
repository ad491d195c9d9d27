// Stand-in for the WMI classes of a Windows machine (Win32_ComputerSystem, Win32_Volume,
// Win32_EncryptableVolume, Win32_Tpm and the BIOS's password and enumeration attribute classes),
// which Mono's System.Management cannot query. The example or a test describes the machine by
// putting instances in and setting their state; the methods act on that state as Windows does.
using System.Collections.Generic;

namespace Torritix.Asimov.FrameworkCore.WMI
{
    /// <summary>
    /// Holds the instances of one WMI class on the described machine.
    /// </summary>
    public abstract class WmiClass<T>
    {
        public static readonly List<T> Instances = new List<T>();

        public static IEnumerable<T> GetInstances()
        {
            return Instances;
        }
    }

    public class ComputerSystem
    {
        /// <summary>
        /// The machine's one instance. LocalSystem keeps it from when it loads, so describe the
        /// machine through its properties.
        /// </summary>
        public static readonly ComputerSystem Machine = new ComputerSystem();

        public string Model { get; set; }
        public string ChassisSKUNumber { get; set; }

        public static IEnumerable<ComputerSystem> GetInstances()
        {
            return new[] { Machine };
        }
    }

    public class Volume : WmiClass<Volume>
    {
        public string DeviceID { get; set; }
        public bool BootVolume { get; set; }
    }

    /// <summary>
    /// A volume that BitLocker can encrypt. Its methods return WMI's codes: 0 on success,
    /// 0x80310000 when the volume is locked, 0x80310008 when it is not encrypted.
    /// </summary>
    public class EncryptableVolume : WmiClass<EncryptableVolume>
    {
        private const uint _Locked = 0x80310000;
        private const uint _NotEncrypted = 0x80310008;

        public string DeviceID { get; set; }
        public string DriveLetter { get; set; }
        /// <summary>0 protection off, 1 protection on.</summary>
        public uint ProtectionStatus { get; set; }
        /// <summary>0 fully decrypted, 1 fully encrypted, 2 encrypting, 3 decrypting.</summary>
        public uint ConversionStatus { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>
        /// A locked volume reports 2, unknown.
        /// </summary>
        public uint GetProtectionStatus(out uint protectionStatus)
        {
            protectionStatus = IsLocked ? 2 : ProtectionStatus;
            return 0;
        }

        /// <summary>
        /// Percentages, flags and wiping are not described here and come back as 0.
        /// </summary>
        public uint GetConversionStatus(uint precisionFactor, out uint conversionStatus, out uint encryptionPercentage,
            out uint encryptionFlags, out uint wipingStatus, out uint wipingPercentage)
        {
            conversionStatus = ConversionStatus;
            encryptionPercentage = encryptionFlags = wipingStatus = wipingPercentage = 0;
            return IsLocked ? _Locked : 0;
        }

        /// <summary>
        /// Suspends protection; the reboot count is not described here.
        /// </summary>
        public uint DisableKeyProtectors(uint disableCount)
        {
            if (IsLocked)
            {
                return _Locked;
            }
            ProtectionStatus = 0;
            return 0;
        }

        public uint EnableKeyProtectors()
        {
            if (IsLocked)
            {
                return _Locked;
            }
            if (ConversionStatus == 0)
            {
                return _NotEncrypted;
            }
            ProtectionStatus = 1;
            return 0;
        }
    }

    /// <summary>
    /// The machine's one TPM, whose state the static fields describe.
    /// </summary>
    public class Tpm
    {
        public static bool Activated;
        public static bool Enabled;
        public static bool Owned;

        public uint IsActivated(out bool isActivated)
        {
            isActivated = Activated;
            return 0;
        }

        public uint IsEnabled(out bool isEnabled)
        {
            isEnabled = Enabled;
            return 0;
        }

        public uint IsOwned(out bool isOwned)
        {
            isOwned = Owned;
            return 0;
        }
    }

    /// <summary>
    /// One BIOS password; IsPasswordSet is 1 when it is set, 0 when not.
    /// </summary>
    public class PasswordObject : WmiClass<PasswordObject>
    {
        public string NameId { get; set; }
        public uint IsPasswordSet { get; set; }
    }

    /// <summary>
    /// One BIOS setting whose value is one of a list.
    /// </summary>
    public class EnumerationAttribute : WmiClass<EnumerationAttribute>
    {
        public string AttributeName { get; set; }
        public string CurrentValue { get; set; }
        public string DisplayName { get; set; }
    }
}
