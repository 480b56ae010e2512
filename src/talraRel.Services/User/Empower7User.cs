/*
 * Cleans one profile in a reduced form: it mounts the user's hive and deletes the sync files whose
 * location the hive records. CleanSyncDataLocation reads the CEFile value under
 * SOFTWARE\CydaDex\empower. DeleteSqlServerCompactFileLocation then removes that file, plus
 * Config.dat and the SyncData and PresentationCache folders beside it, and finally the containing
 * folder. Dispose in the finally block unmounts the hive.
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
    public class Empower7User : CydaDexUser
    {
        private readonly CydaDexFileSystemCleaner _fileSystemCleaner;
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        public Empower7User(string profilePath, CydaDexRegistryService registryService,
            CydaDexFileSystemCleaner fileSystemCleaner, IChartsPrototypeService chartsPrototypeService,
            IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(profilePath,
            registryService, fileSystemCleaner, chartsPrototypeService, fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystemCleaner = fileSystemCleaner;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        /// <summary>
        /// Unlike the inherited CydaDexUser flow, no installer, COM, product-key, Start Menu or
        /// directory steps run here, and alreadyRemovedMsiProductGuids is not used.
        /// </summary>
        public override void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            try
            {
                _logWrapper.Debug("Starting cleanup for userprofile");

                // Must come before CleanSyncDataLocation, which opens the hive by
                // RegistryMountPoint; a failed mount jumps to the warning branch and nothing is
                // deleted.
                MountUsersRegistryKeyFile();

                CleanSyncDataLocation();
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
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces the base lookup of SOFTWARE\empower\slides with the CydaDex key and its CEFile
        /// value.
        /// </summary>
        public override void CleanSyncDataLocation()
        {
            _logWrapper.Trace("Cleaning SQL Server Compact File Location (empower 7 Sync)");

            // A missing hive key or a missing CydaDex key yields null through the null-conditional
            // chain, and the method returns without deleting anything.
            using (var regParent = Registry.Users.OpenSubKey(RegistryMountPoint))
            using (var syncKey = regParent?.OpenSubKey(@"SOFTWARE\CydaDex\empower"))
            {
                if (syncKey == null)
                    return;

                // The as-cast turns a non-string value into null, which the whitespace check below
                // then skips.
                var ceLocation = syncKey.GetValue("CEFile") as string;

                if (!string.IsNullOrWhiteSpace(ceLocation))
                {
                    _logWrapper.Trace(
                        $"SQL Server Compact File Location (empower 7 Sync) found '{_stringAnonymizer.TryAnonymizePathOrUrl(ceLocation)}'");
                    DeleteSqlServerCompactFileLocation(ceLocation);
                }
            }
        }

        private void DeleteSqlServerCompactFileLocation(string ceFile)
        {
            // Example: CEFile C:\Data\Sync\sync.db gives folder C:\Data\Sync, so
            // C:\Data\Sync\Config.dat, C:\Data\Sync\SyncData and C:\Data\Sync\PresentationCache
            // are removed along with the file itself.
            var folderPath = _fileSystem.Path.GetDirectoryName(ceFile);

            if (!_fileSystem.Directory.Exists(folderPath))
            {
                _logWrapper.Trace($"Directory '{_stringAnonymizer.TryAnonymizePathOrUrl(folderPath)}' does not exist!");
                return;
            }

            var configFilePath = _fileSystem.Path.Combine(folderPath, "Config.dat");
            var syncDataPath = _fileSystem.Path.Combine(folderPath, "SyncData");
            var presentationCachePath = _fileSystem.Path.Combine(folderPath, "PresentationCache");

            // All deletes go through the cleaner's Try methods. The containing folder is handed to
            // DeleteDirectoryIfEmpty last, after its known contents have been processed.
            _fileSystemCleaner.TryDeleteFile(ceFile);
            _fileSystemCleaner.TryDeleteFile(configFilePath);
            _fileSystemCleaner.TryDeleteDirectory(syncDataPath);
            _fileSystemCleaner.TryDeleteDirectory(presentationCachePath);
            _fileSystemCleaner.DeleteDirectoryIfEmpty(folderPath);
        }
    }
}
