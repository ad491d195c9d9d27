// Stand-in for the Windows DLLs that LocalSystem calls: SRSetRestorePoint in srclient.dll and the
// power status in kernel32.dll, which don't exist under Mono. SystemRestore keeps the restore
// points it is asked for, or rejects every request while a test sets Rejects; PlatformAPI
// reports the power adapter state that the example or a test sets.
using System;
using System.Collections.Generic;
using Registry = Torritix.Asimov.FrameworkCore.Storage.Registry;

namespace Torritix.Asimov.Interop
{
    public static class SystemRestore
    {
        private const string _FrequencyValuePath = @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\SystemRestorePointCreationFrequency";
        private static int _OpenNestedChanges;
        private static DateTime _LastCreated = DateTime.MinValue;

        public enum SystemRestoreEventType
        {
            BEGIN_NESTED_SYSTEM_CHANGE = 102,
            END_NESTED_SYSTEM_CHANGE = 103
        }

        public enum SystemRestorePointType
        {
            APPLICATION_INSTALL = 0
        }

        /// <summary>
        /// The descriptions of the restore points made, oldest first.
        /// </summary>
        public static readonly List<string> RestorePoints = new List<string>();

        /// <summary>
        /// Whether the system restore service rejects requests, as a test sets.
        /// </summary>
        public static bool Rejects;

        /// <summary>
        /// The outermost begin makes a restore point, unless one was made less than
        /// SystemRestorePointCreationFrequency minutes ago (1440 when the value is missing), as
        /// Windows does. An end with no open begin fails.
        /// </summary>
        public static bool CreateRestorePoint(string description, SystemRestoreEventType eventType, SystemRestorePointType restorePointType)
        {
            if (Rejects)
            {
                return false;
            }
            if (eventType == SystemRestoreEventType.END_NESTED_SYSTEM_CHANGE)
            {
                if (_OpenNestedChanges == 0)
                {
                    return false;
                }
                _OpenNestedChanges--;
                return true;
            }
            int frequency = (int)(Registry.GetValue(_FrequencyValuePath) ?? 1440);
            if (_OpenNestedChanges++ == 0 && DateTime.Now - _LastCreated >= TimeSpan.FromMinutes(frequency))
            {
                RestorePoints.Add(description);
                _LastCreated = DateTime.Now;
            }
            return true;
        }
    }

    public static class PlatformAPI
    {
        /// <summary>
        /// Whether the described machine runs on its power adapter.
        /// </summary>
        public static bool PowerAdapterOnline;

        public static bool IsSystemPluggedIn()
        {
            return PowerAdapterOnline;
        }
    }
}
