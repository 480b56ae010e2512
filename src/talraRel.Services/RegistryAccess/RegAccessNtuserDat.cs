/*
 * Mounts and unmounts a user's registry hive file under HKEY_USERS through Win32 calls. Mounting
 * first enables the restore and backup privileges on the current process token, which RegLoadKey
 * requires, then loads the file under the given subkey name. Unmounting unloads by that same name,
 * so callers pair both calls with one subKeyName and unmount once they no longer use the key.
 */
using System.Runtime.InteropServices;

namespace talraRel.Services.RegistryAccess
{
    internal static class RegAccessNtuserDat
    {
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const int TOKEN_QUERY = 0x00000008;
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const string SE_RESTORE_NAME = "SeRestorePrivilege";
        private const string SE_BACKUP_NAME = "SeBackupPrivilege";
        /// <summary>
        /// Predefined HKEY_USERS handle value from the Win32 headers; both hive calls work beneath
        /// it.
        /// </summary>
        private const uint HKEY_USERS = 0x80000003;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int OpenProcessToken(
            int processHandle,
            int desiredAccess,
            ref int tokenhandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetCurrentProcess();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int CloseHandle(int handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int LookupPrivilegeValue(
            string lpsystemname,
            string lpname,
            [MarshalAs(UnmanagedType.Struct)]
            ref LUID lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int AdjustTokenPrivileges(
            int tokenhandle,
            int disableprivs,
            [MarshalAs(UnmanagedType.Struct)]
            ref TOKEN_PRIVILEGES Newstate,
            int bufferlength,
            int PreivousState,
            int Returnlength);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegLoadKey(
            uint hKey,
            string lpSubKey,
            string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegUnLoadKey(
            uint hKey,
            string lpSubKey);

        /// <summary>
        /// Loads the ntuser.dat file at the specified path
        /// </summary>
        /// <param name="subKeyName">Name of the subkey.</param>
        /// <param name="ntuserDatFilePath">Path to the ntuser.dat file.</param>
        /// <returns>true if the load key was successful</returns>
        internal static bool MountUsersRegistryKeyFile(string subKeyName, string ntuserDatFilePath)
        {
            // The privilege steps report nothing back; the returned bool reflects only the
            // RegLoadKey status, which a missing privilege turns non-zero.
            int token = 0;
            TOKEN_PRIVILEGES restorePrivileges;
            TOKEN_PRIVILEGES backupPrivileges;
            LUID restoreLuid = default(LUID);
            LUID backupLuid = default(LUID);
            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token);

            // A null system name looks the privilege up on the local machine.
            LookupPrivilegeValue(null, SE_RESTORE_NAME, ref restoreLuid);
            LookupPrivilegeValue(null, SE_BACKUP_NAME, ref backupLuid);

            // Each privilege gets its own single-entry TOKEN_PRIVILEGES, matching the one inline
            // LUID slot in the struct.
            restorePrivileges.PrivilegeCount = 1;
            restorePrivileges.Attributes = SE_PRIVILEGE_ENABLED;
            restorePrivileges.Luid = restoreLuid;
            // Zero for the disable flag means the listed privilege is set as given instead of all
            // privileges being disabled; no previous state is requested.
            AdjustTokenPrivileges(token, 0, ref restorePrivileges, 1024, 0, 0);

            backupPrivileges.PrivilegeCount = 1;
            backupPrivileges.Attributes = SE_PRIVILEGE_ENABLED;
            backupPrivileges.Luid = backupLuid;
            AdjustTokenPrivileges(token, 0, ref backupPrivileges, 1024, 0, 0);
            // Closing the handle does not revoke the enabled privileges; they stay on the process
            // token.
            CloseHandle(token);

            // A subKeyName of "TempUser" makes the hive readable at HKEY_USERS\TempUser until it
            // is unloaded.
            int result = RegLoadKey(HKEY_USERS, subKeyName, ntuserDatFilePath);

            return result == 0;
        }

        /// <summary>
        /// Unloads the registry hive by the key name
        /// </summary>
        /// <param name="subKeyName">Name of the subkey.</param>
        internal static int UnmountUsersRegistryKeyFile(string subKeyName)
        {
            // Returns the raw Win32 status, 0 on success and an error code otherwise, unlike the
            // bool from mounting.
            return RegUnLoadKey(HKEY_USERS, subKeyName);
        }

        private struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Mirrors the Win32 layout with exactly one LUID and attributes pair inline, which
        /// suffices because PrivilegeCount is always 1 here.
        /// </summary>
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }
    }
}
