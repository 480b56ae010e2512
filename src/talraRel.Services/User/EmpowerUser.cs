/*
 * Cleans one user profile by running the base-class steps in order: mount the user's registry
 * hive, then installer, COM class, add-in, autorun, sync data, registry, start menu and directory
 * cleanup. Profile-relative product paths are supplied here, and the hive is released through
 * Dispose whether the steps succeed or fail.
 */
using talraRel.Services.Exceptions;
using talraRel.Services.FileSystem;
using talraRel.Services.RegistryAccess;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;

namespace talraRel.Services.User
{
    public class EmpowerUser : UserBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;

        public EmpowerUser(string profilePath, EmpowerRegistryService registryService, EmpowerFileSystemCleaner fileSystemCleaner, IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(profilePath, registryService, fileSystemCleaner, fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }

        /// <summary>
        /// Example: ProfilePath "C:\Users\a" gives "C:\Users\a\AppData\Roaming\empower\".
        /// </summary>
        public override string AppDataRoamingPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\empower\");

        public override void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            try
            {
                _logWrapper.Debug($"Starting CleanUp for userprofile {ProfileId}");
                // Runs first so that the registry steps after it act on this user's hive; if it
                // throws UnableToMountUserRegistryException, no step runs and only a warning is
                // logged.
                MountUsersRegistryKeyFile();
               
                // Receives the product codes that the machine-wide pass returned as uninstalled.
                CleanupInstaller(alreadyRemovedMsiProductGuids);
                RemoveComClasses();
                RemoveComAddinRegistrations();
                RemoveAutorunEntries();

                CleanSyncDataLocation();
                RemoveProductRegistryEntries();

                RemoveStartMenuEntries();

                CleanupEmpowerDirectories();
            }
            catch (UnableToMountUserRegistryException ex)
            {
                _logWrapper.Warn(ex, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure skips the remaining steps for this profile only.
                _logWrapper.Error(ex, $"Error while cleaning user profile {ProfileId}");
            }
            finally
            {
                //Ensure that we always unmount the hive file
                try
                {
                    // Exceptions from Dispose are swallowed so they cannot escape and stop the
                    // caller's loop over the remaining users.
                    Dispose();
                }
                catch
                {
                    // Ignore
                }
            }
        }

        public override string LocalAppDataPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\empower\");

        public override string LocalAppDataProgramsPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\Programs\empower\");

        public override void RemoveStartMenuEntries()
        {
            _logWrapper.Trace("Removing Start Menu entries for user");

            try
            {
                // Resolved relative to the profile; if the folder is missing, nothing happens, and
                // a failed delete is logged, not thrown.
                var startMenuEntryPath = _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\empower");
                if (_fileSystem.Directory.Exists(startMenuEntryPath))
                {
                    _fileSystem.Directory.Delete(startMenuEntryPath, true);
                }
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, "Error occured while deleting start menu entries.");
            }
        }
    }
}
