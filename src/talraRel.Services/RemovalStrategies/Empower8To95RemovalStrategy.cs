/*
 * Removes empower versions 8 to 9.5 from the machine and from every user profile. Cleanup stops
 * processes, runs the machine-wide steps, then passes the MSI product codes uninstalled there to
 * each user's profile cleanup. Compared with the CydaDex strategy it skips the charts prototype.
 * It also clears product keys under HKU\.DEFAULT, autorun entries and start menu entries, reusing
 * the installer handler from the uninstall for those removals. Any exception is logged and
 * swallowed, ending the run early.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using talraRel.Services.Adx;
using talraRel.Services.Charts;
using talraRel.Services.FileSystem;
using talraRel.Services.Installer;
using talraRel.Services.Processes;
using talraRel.Services.RegistryAccess;
using talraRel.Services.User;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.RemovalStrategies
{
    public class Empower8To95RemovalStrategy : IRemovalStrategy
    {
        private readonly IAdxRegistratorService _adxRegistratorService;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        /// <summary>
        /// Typed as the base class although the constructor takes Empower8To95FileSystemCleaner, so
        /// only base members are reachable through it.
        /// </summary>
        private readonly FileSystemCleanerBase _fileSystemCleaner;
        private readonly Empower8To95RegistryService _empowerRegistryService;
        private readonly Func<string, Empower8To95User> _createUser;
        private readonly IFileSystem _fileSystem;
        private readonly EmpowerProcessService _processService;

        public Empower8To95RemovalStrategy(
            IAdxRegistratorService adxRegistratorService,
            Empower8To95FileSystemCleaner fileSystemCleaner,
            Empower8To95RegistryService empowerRegistryService,
            EmpowerProcessService processService,
            Func<string, Empower8To95User> createUser,
            IFileSystem fileSystem,
            ILogWrapper logWrapper,
            IStringAnonymizer stringAnonymizer)
        {
            _adxRegistratorService = adxRegistratorService;
            _fileSystemCleaner = fileSystemCleaner;
            _empowerRegistryService = empowerRegistryService;
            _processService = processService;
            _createUser = createUser;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        public void Cleanup()
        {
            try
            {
                _logWrapper.Info("Removing empower version 8 to 9.5 - " + DateTime.Now);
                _logWrapper.Trace("Stopping processes...");
                _processService.StopProcesses();
                // ToList turns the result into a List, which PerUserCleanup needs as an
                // IReadOnlyCollection.
                var removedMsiProductGuids = PerMachineCleanup().ToList();
                PerUserCleanup(removedMsiProductGuids);
                _logWrapper.Info("Finished removing empower version 8 to 9.5 - " + DateTime.Now);
            }
            catch (Exception ex)
            {
                // Logged without a message, unlike the CydaDex strategy; all later steps are
                // skipped.
                _logWrapper.Error(ex);
            }
        }

        private IEnumerable<string> PerMachineCleanup()
        {
            _logWrapper.Debug("Starting cleanup for per machine installations.");

            _logWrapper.Trace("Deregistration of available per machine program installations");
            // Resolves to e.g. "C:\Program Files (x86)\empower\"; deregistered here while the
            // files still exist and deleted only near the end.
            string programFolderx86 = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "empower\\");
            _adxRegistratorService.DeregisterWellKnownAddins(programFolderx86);

            _logWrapper.Trace("Deregistration of available per machine addin integrations");
            _empowerRegistryService.RemoveComAddinRegistrationsPerMachine();

            _logWrapper.Trace("Running MSI uninstall processes of found products in quiet mode");
            IEmpowerInstallerHandler installerHandler = new LocalMachineInstallerHandler(_fileSystem, _logWrapper, _stringAnonymizer);
            // ToList runs any deferred uninstall work now, before shared data and registry keys
            // are removed.
            IEnumerable<string> uninstalledProductGuids = installerHandler.CleanupInstaller(new string[0]).ToList();

            _logWrapper.Trace("Cleaning All Users Profile");
            string commonAppLocation = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "empower\\");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(commonAppLocation);

            _logWrapper.Trace("Cleaning HKLM product specific registry");
            // The same product-key deletion runs first on HKLM, then on the default profile under
            // HKU.
            _empowerRegistryService.DeleteProductRegistryEntries(Registry.LocalMachine);

            _logWrapper.Trace(@"Cleaning HKU\.DEFAULT product specific registry");
            // Opened read-only and disposed after the call; if .DEFAULT does not exist, OpenSubKey
            // returns null and that null is passed on.
            using (RegistryKey usersDefault = Registry.Users.OpenSubKey(".DEFAULT", false))
            {
                _empowerRegistryService.DeleteProductRegistryEntries(usersDefault);
            }

            _logWrapper.Trace("Removing product specific autorun entries");
            // Autorun and start menu removal reuse the handler created for the MSI uninstall.
            installerHandler.RemoveAutorunEntries();

            _logWrapper.Trace("Cleaning per machine program installations");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(programFolderx86);

            _logWrapper.Trace("Cleaning COM Classes");
            // COM classes go after the program folder, and start menu entries come after both.
            _empowerRegistryService.RemoveComClassesPerMachine();

            _logWrapper.Trace("Removing start menu entries");
            installerHandler.RemoveStartMenuEntries();

            return uninstalledProductGuids;
        }

        private void PerUserCleanup(IReadOnlyCollection<string> removedMsiProductGuids)
        {
            _logWrapper.Debug("Starting cleanup for each available profile...");

            _logWrapper.Trace("Getting all users of the local system");
            // Each user found gets the same product-code list.
            var users = _empowerRegistryService.GetAllUsersOfLocalSystem(_createUser).ToList();

            foreach (IUser user in users)
            {
                user.CleanUserProfile(removedMsiProductGuids);
            }
        }
    }
}
