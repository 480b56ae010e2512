/*
 * Removes the product from the machine in a fixed order: it stops the product's processes, cleans
 * everything installed per machine, then cleans every user profile found on the system. The
 * per-machine pass returns the MSI product codes it uninstalled, and that list is handed to each
 * user's CleanUserProfile. An exception during the process stop or the per-machine pass ends the
 * run and is logged, not rethrown. The user factory turns a profile path into an EmpowerUser and
 * is given to the registry service, which enumerates the profiles.
 */
using talraRel.Services.Adx;
using talraRel.Services.FileSystem;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using System;
using System.Linq;
using System.IO.Abstractions;
using System.Collections.Generic;
using talraRel.Services.User;
using talraRel.Services.Installer;
using talraRel.Services.RegistryAccess;
using talraRel.Services.Processes;
using Microsoft.Win32;

namespace talraRel.Services.RemovalStrategies
{
    public class EmpowerRemovalStrategy : IRemovalStrategy
    {
        private readonly IAdxRegistratorService _adxRegistratorService;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        private readonly FileSystemCleanerBase _fileSystemCleaner;
        private readonly EmpowerRegistryService _empowerRegistryService;
        private readonly Func<string, EmpowerUser> _createUser;
        private readonly IFileSystem _fileSystem;
        private readonly EmpowerProcessService _processService;

        public EmpowerRemovalStrategy(IAdxRegistratorService adxRegistratorService
            , EmpowerFileSystemCleaner fileSystemCleaner
            , EmpowerRegistryService empowerRegistryService
            , EmpowerProcessService processService
            , Func<string, EmpowerUser> createUser
            , IFileSystem fileSystem
            , ILogWrapper logWrapper
            , IStringAnonymizer stringAnonymizer)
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

        /// <summary>
        /// Callers never see an exception from here; a failure in the per-machine pass skips all
        /// per-user cleaning.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                _logWrapper.Info($"Removing empower 8+ - {DateTime.Now}");
                _logWrapper.Trace("Stopping processes...");

                // Processes are stopped before any deletion, since running ones could keep files
                // or registry keys in use.
                _processService.StopProcesses();

                var removedMsiProductGuids = PerMachineCleanup();

                PerUserCleanup(removedMsiProductGuids);

                _logWrapper.Info($"Finished removing empower 8+ - {DateTime.Now}");
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, ex.Message);
            }
        }

        private IEnumerable<string> PerMachineCleanup()
        {
            _logWrapper.Debug("Starting cleanup for per machine installations.");

            _logWrapper.Trace("Deregistration of available per machine program installations");
            // Resolves to Program Files (x86)\empower\; the same path is first used to deregister
            // add-ins and only deleted later, after uninstall and deregistration have run against
            // it.
            var pathToSearch = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"empower\");
            _adxRegistratorService.DeregisterWellKnownAddins(pathToSearch);

            _logWrapper.Trace("Deregistration of available per machine addin integrations");
            _empowerRegistryService.RemoveComAddinRegistrationsPerMachine();

            _logWrapper.Trace("Running MSI uninstall processes of found products in quiet mode");
            IEmpowerInstallerHandler machineWideInstallerHandler = new LocalMachineInstallerHandler(_fileSystem, _logWrapper, _stringAnonymizer);
            // An empty array means no product is treated as already removed at this level; ToList
            // evaluates the result once here, so the sequence handed to every user is not
            // re-enumerated.
            var resultMsiProductIds = machineWideInstallerHandler.CleanupInstaller(new string[0]).ToList();

            _logWrapper.Trace("Cleaning All Users Profile");
            // ProgramData\empower\, the data location shared by all users.
            var allUsersProfile = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"empower\");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(allUsersProfile);

            _logWrapper.Trace("Cleaning HKLM product specific registry");
            _empowerRegistryService.DeleteProductRegistryEntries(Registry.LocalMachine);

            _logWrapper.Trace("Cleaning HKU\\.DEFAULT product specific registry");
            // Opened read-only; the using block releases the key handle once its product entries
            // have been processed.
            using (var defaultHive = Registry.Users.OpenSubKey(".DEFAULT", false))
            {
                _empowerRegistryService.DeleteProductRegistryEntries(defaultHive);
            }

            _logWrapper.Trace("Removing product specific autorun entries");
            machineWideInstallerHandler.RemoveAutorunEntries();

            _logWrapper.Trace("Cleaning per machine program installations");
            // Done after the MSI uninstall, so the uninstaller can still find its files when it
            // runs.
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(pathToSearch);

            _logWrapper.Trace("Cleaning COM Classes");
            _empowerRegistryService.RemoveComClassesPerMachine();

            _logWrapper.Trace("Removing start menu entries");
            machineWideInstallerHandler.RemoveStartMenuEntries();


            return resultMsiProductIds;
        }

        private void PerUserCleanup(IEnumerable<string> removedMsiProductGuids)
        {
            _logWrapper.Debug("Starting cleanup for each available profile...");

            _logWrapper.Trace("Getting all users of the local system");
            // ToList takes a snapshot of users before any profile is cleaned; each
            // CleanUserProfile catches its own errors, so one failing profile does not stop the
            // loop.
            var users = _empowerRegistryService.GetAllUsersOfLocalSystem(_createUser).ToList();
            foreach (var user in users)
            {
                user.CleanUserProfile(removedMsiProductGuids);
            }
        }
    }
}
