/*
 * Per-user removal contract. It extends the installer handler with mounting and unmounting the
 * user's hive and with cleaning registry, COM, sync data and profile, and it is disposable.
 */
using System;
using System.Collections.Generic;
using talraRel.Services.Installer;

namespace talraRel.Services.User
{
    public interface IUser : IEmpowerInstallerHandler, IDisposable
    {
        /// <summary>
        /// Profile Id used for accessing file system and registry (hive).
        /// </summary>
        string ProfileId { get;}
        string MountUsersRegistryKeyFile();
        void UnmountUsersRegistryKeyFile();
        void RemoveComAddinRegistrations();
        void RemoveComClasses();
        void CleanSyncDataLocation();
        void RemoveProductRegistryEntries();
        void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids);
    }
}
