/*
 * Cleans one user profile whose data sits under CydaDex folders. CleanUserProfile mounts the
 * user's hive first, because the later registry steps read RegistryMountPoint or
 * RegistryMountPointClasses. It then removes chart prototypes, installer traces, COM classes and
 * add-ins, sync data, product keys and Start Menu entries, with the directory cleanup last. A
 * failed mount is logged as a warning and any other exception as an error. The finally block
 * always calls Dispose to unmount what this object mounted.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using talraRel.Services.Charts;
using talraRel.Services.Exceptions;
using talraRel.Services.FileSystem;
using talraRel.Services.RegistryAccess;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.User
{
    public class CydaDexUser : UserBase
    {
        private readonly IChartsPrototypeService _chartsPrototypeService;
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;

        public CydaDexUser(string profilePath, CydaDexRegistryService registryService,
            CydaDexFileSystemCleaner fileSystemCleaner, IChartsPrototypeService chartsPrototypeService,
            IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(profilePath,
            registryService,
            fileSystemCleaner, fileSystem, logWrapper, stringAnonymizer)
        {
            _chartsPrototypeService = chartsPrototypeService;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }

        public override string LocalAppDataPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\CydaDex\");

        public override string LocalAppDataProgramsPath =>
            _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\Programs\CydaDex\");

        public override string AppDataRoamingPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\CydaDex\");

        /// <summary>
        /// RemoveStartMenuEntries and RemoveComAddinRegistrations log their own errors and let the
        /// run go on; an exception from any other step skips every step after it, including the
        /// directory cleanup.
        /// </summary>
        public override void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            try
            {
                _logWrapper.Debug("Starting cleanup for userprofile");

                MountUsersRegistryKeyFile();

                // Runs right after the mount because it is given RegistryMountPoint, the
                // HKEY_USERS key name set by MountUsersRegistryKeyFile.
                _chartsPrototypeService.RemoveChartsPrototypePerUser(RegistryMountPoint);

                CleanupInstaller(alreadyRemovedMsiProductGuids);

                RemoveComClasses();
                RemoveComAddinRegistrations();

                CleanSyncDataLocation();

                RemoveProductRegistryEntries();

                RemoveStartMenuEntries();

                // Has to be done last
                CleanupEmpowerDirectories();
            }
            catch (UnableToMountUserRegistryException x)
            {
                _logWrapper.Warn(x);
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, $"Error while cleaning user profile '{ProfileId}'.");
            }
            finally
            {
                try
                {
                    // Dispose unloads only hives this object loaded itself; the empty catch keeps
                    // an unmount failure from leaving the method.
                    Dispose();
                }
                catch { }
            }
        }

        public override void RemoveStartMenuEntries()
        {
            _logWrapper.Trace("Removing Start Menu entries for user");
            try
            {
                // Recursive delete of the whole CydaDex Start Menu folder; a missing folder is
                // skipped and failures are logged rather than thrown.
                var startMenu = _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\CydaDex");
                if (_fileSystem.Directory.Exists(startMenu))
                {
                    _fileSystem.Directory.Delete(startMenu, true);
                }
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, "Error occured while deleting start menu entries.");
            }
        }
    }
}
