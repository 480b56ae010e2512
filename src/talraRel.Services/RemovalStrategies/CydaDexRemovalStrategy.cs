/*
 * Removes the CydaDex-branded installation from the machine and from every user profile. Cleanup
 * stops the product's processes, runs the machine-wide steps, then hands each local user the list
 * of MSI product codes the machine step uninstalled. The machine-wide steps deregister add-ins
 * while the program folder still exists and uninstall MSI products. They then delete shared data,
 * HKLM product keys, program files and COM classes in that order. Any exception in any step is
 * logged and swallowed, so later steps are skipped and the caller never sees the failure.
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
    public class CydaDexRemovalStrategy : IRemovalStrategy
    {
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        private readonly IAdxRegistratorService _adxRegistratorService;
        private readonly CydaDexFileSystemCleaner _fileSystemCleaner;
        private readonly CydaDexRegistryService _addinRegistryService;
        /// <summary>
        /// Used only by GetAllUsersOfLocalSystem to build the user objects that are cleaned.
        /// </summary>
        private readonly Func<string, CydaDexUser> _createUser;
        private readonly IFileSystem _fileSystem;
        private readonly IChartsPrototypeService _chartsPrototypeService;
        private readonly CydaDexProcessService _processService;

        public CydaDexRemovalStrategy(
            CydaDexRegistryService addinRegistryService,
            CydaDexFileSystemCleaner fileSystemCleaner,
            CydaDexProcessService processService,
            IChartsPrototypeService chartsPrototypeService,
            IAdxRegistratorService adxRegistratorService,
            Func<string, CydaDexUser> createUser,
            IFileSystem fileSystem,
            ILogWrapper logWrapper,
            IStringAnonymizer stringAnonymizer)
        {
            _addinRegistryService = addinRegistryService;
            _fileSystemCleaner = fileSystemCleaner;
            _processService = processService;
            _chartsPrototypeService = chartsPrototypeService;
            _adxRegistratorService = adxRegistratorService;
            _createUser = createUser;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        public void Cleanup()
        {
            try
            {
                _logWrapper.Info("Removing empower under CydaDex - " + DateTime.Now);

                _logWrapper.Trace("Stopping processes...");
                // Runs before any removal step, so processes are stopped before any file or
                // registry entry is touched.
                _processService.StopProcesses();

                // ToList yields a List, which satisfies the IReadOnlyCollection parameter of
                // PerUserCleanup; a plain IEnumerable would not.
                var removedMsiProductGuids = PerMachineCleanup().ToList();

                PerUserCleanup(removedMsiProductGuids);
                _logWrapper.Info("Finished removing empower under CydaDex - " + DateTime.Now);
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, message: "Error occurred during clean up of empower under CydaDex");
            }
        }

        private IEnumerable<string> PerMachineCleanup()
        {
            _logWrapper.Debug("Starting cleanup for per machine installations.");

            _logWrapper.Trace("Cleaning charts prototype...");
            // Only the CydaDex strategy removes the charts prototype, and it does so first among
            // the machine-wide steps.
            _chartsPrototypeService.RemoveChartsPrototypePerMachine();

            _logWrapper.Trace("Deregistration of available per machine program installations");
            // Resolves to e.g. "C:\Program Files (x86)\CydaDex\"; the same path is deregistered
            // here and deleted near the end.
            var programFolderx86 = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"CydaDex\");
            _adxRegistratorService.DeregisterWellKnownAddins(programFolderx86);

            _logWrapper.Trace("Deregistration of available per machine addin integrations");
            _addinRegistryService.RemoveComAddinRegistrationsPerMachine();

            _logWrapper.Trace("Running MSI uninstall processes of found products in quiet mode");
            var installerHandler = new LocalMachineInstallerHandler(_fileSystem, _logWrapper, _stringAnonymizer);
            // ToList forces any deferred enumeration, so the uninstalls run here, before the
            // folders and keys below are removed.
            var uninstalledProductGuids = installerHandler.CleanupInstaller(new string[0]).ToList();

            _logWrapper.Trace("Cleaning All Users Profile");
            // Shared application data folder, e.g. "C:\ProgramData\CydaDex\".
            var commonAppLocation = _fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CydaDex\\");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(commonAppLocation);

            _logWrapper.Trace("Cleaning HKLM product specific registry");
            _addinRegistryService.DeleteProductRegistryEntries(Registry.LocalMachine);

            _logWrapper.Trace("Cleaning per machine program installations");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(programFolderx86);

            _logWrapper.Trace("Cleaning COM Classes");
            // COM classes are removed after the program files, as the last machine-wide step.
            _addinRegistryService.RemoveComClassesPerMachine();

            return uninstalledProductGuids;
        }

        private void PerUserCleanup(IReadOnlyCollection<string> removedMsiProductGuids)
        {
            _logWrapper.Debug("Starting cleanup for each available profile...");

            _logWrapper.Trace("Getting all users of the local system");
            // The user list is materialised before the loop, and each profile is cleaned in turn
            // with the same product-code list.
            var users = _addinRegistryService.GetAllUsersOfLocalSystem(_createUser).ToList();

            foreach (var user in users)
            {
                user.CleanUserProfile(removedMsiProductGuids);
            }
        }
    }
}
