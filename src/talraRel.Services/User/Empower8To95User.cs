/*
 * Cleans one profile whose data sits under empower folders rather than CydaDex ones.
 * CleanUserProfile mounts the hive and then runs installer cleanup with the GUIDs already removed
 * elsewhere. It follows with COM class and add-in removal, autorun removal, and the inherited
 * sync-data cleanup from SOFTWARE\empower\slides. Product registry entries and Start Menu entries
 * go next, with directory cleanup last. Failures are logged as in the other user types, and the
 * finally block always unmounts through Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using talraRel.Services.Exceptions;
using talraRel.Services.FileSystem;
using talraRel.Services.RegistryAccess;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.User
{
    public class Empower8To95User : UserBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;

        public Empower8To95User(string profilePath, Empower8To95RegistryService registryService,
            Empower8To95FileSystemCleaner fileSystemCleaner, IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(profilePath, registryService,
            fileSystemCleaner, fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }

        public override string AppDataRoamingPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\empower\");

        public override void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            try
            {
                _logWrapper.Debug("Starting CleanUp for userprofile");

                MountUsersRegistryKeyFile();

                // The GUID list reaches RemoveDependeciesForFoundInstallation, which also deletes
                // any Installer\Dependencies subkey named like one of these GUIDs.
                CleanupInstaller(alreadyRemovedMsiProductGuids);

                RemoveComClasses();
                RemoveComAddinRegistrations();

                // The Run values live in the mounted hive, so this needs the mount done above.
                RemoveAutorunEntries();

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
                _logWrapper.Error(ex, $"Error while cleaning user profile {ProfileId}.");
            }
            finally
            {
                try
                {
                    Dispose();
                }
                catch { }
            }
        }

        public override string LocalAppDataPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\empower\");

        public override string LocalAppDataProgramsPath =>
            _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\Programs\empower\");

        public override void RemoveStartMenuEntries()
        {
            _logWrapper.Trace("Removing Start Menu entries for user");
            try
            {
                // Same approach as CydaDexUser, but the Start Menu folder removed here is named
                // empower.
                var startMenu = _fileSystem.Path.Combine(ProfilePath,
                    @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\empower");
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
