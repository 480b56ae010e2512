/*
 * Cleans one profile using the same empower folders as Empower8To95User but without a sync-data
 * step. After mounting the hive it runs installer cleanup and removes COM classes, then record
 * entries in the classes hive through Empower96RegistryService. It then removes add-in
 * registrations, autorun values, product keys and Start Menu entries, cleans the empower
 * directories, and finally deletes the local empower folder itself. Failures are logged, and
 * Dispose in the finally block unmounts the hive.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using talraRel.Services.Exceptions;
using talraRel.Services.FileSystem;
using talraRel.Services.RegistryAccess;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.User
{
    public class Empower96User : UserBase
    { 
        private readonly Empower96RegistryService _registryService;
        private readonly Empower96FileSystemCleaner _fileSystemCleaner;
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;

        public Empower96User(string profilePath, Empower96RegistryService registryService,
            Empower96FileSystemCleaner fileSystemCleaner, IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(profilePath, registryService,
            fileSystemCleaner, fileSystem, logWrapper, stringAnonymizer)
        {
            _registryService = registryService;
            _fileSystemCleaner = fileSystemCleaner;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }

        public override void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            try
            {
                _logWrapper.Debug("Starting CleanUp for userprofile");

                MountUsersRegistryKeyFile();

                CleanupInstaller(alreadyRemovedMsiProductGuids);

                RemoveComClasses();

                // Targets HKEY_USERS\<mount point>_Classes, so it depends on the mount above; when
                // the hive was already loaded, this is the name derived from the SID.
                _registryService.RemoveRecordEntries(RegistryHive.Users, RegistryMountPointClasses);

                RemoveComAddinRegistrations();

                RemoveAutorunEntries();
 
                RemoveProductRegistryEntries();

                RemoveStartMenuEntries();

                CleanupEmpowerDirectories();

                _logWrapper.Debug("Removing local empower data directory.");
                // After CleanupEmpowerDirectories has processed LocalAppDataPath, the folder
                // itself is passed to TryDeleteDirectory.
                _fileSystemCleaner.TryDeleteDirectory(LocalAppDataPath);
            }
            catch (UnableToMountUserRegistryException x)
            {
                _logWrapper.Warn(x);
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, $"Error while cleaning user profile '{ProfileId}'");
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

        public override string AppDataRoamingPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Roaming\empower\");

        public override string LocalAppDataPath => _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\empower\");

        public override string LocalAppDataProgramsPath =>
            _fileSystem.Path.Combine(ProfilePath, @"AppData\Local\Programs\empower\");
    }
}
