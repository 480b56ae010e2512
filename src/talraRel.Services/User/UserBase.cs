/*
 * Base for per-profile cleanup: it holds a profile path, mounts that profile's ntuser.dat and
 * UsrClass.dat hives under HKEY_USERS, and supplies the registry and file steps the subclasses
 * chain in CleanUserProfile. MountUsersRegistryKeyFile must run first. It sets RegistryMountPoint
 * and RegistryMountPointClasses, which the registry steps read, either to the profile folder name
 * for hives it loads itself or to the SID of a hive that is already loaded. Two flags record what
 * this object loaded, so Dispose unloads only those hives. The installer overrides remove MSI
 * product, feature, upgrade-code and dependency keys for products whose ProductName starts with
 * "empower", and delete EXE package-cache folders.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using talraRel.Services.Exceptions;
using talraRel.Services.FileSystem;
using talraRel.Services.Installer;
using talraRel.Services.Products;
using talraRel.Services.RegistryAccess;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.User
{
    public abstract class UserBase : EmpowerInstallerHandlerBase, IUser
    {
        private readonly IRegistryService _registryService;
        private readonly FileSystemCleanerBase _fileSystemCleaner;
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        /// <summary>
        /// True only while this object has ntuser.dat loaded itself; it blocks a second mount and
        /// tells UnmountUsersRegistryKeyFile whether to unload anything.
        /// </summary>
        private bool _registryMounted;
        /// <summary>
        /// Set once UsrClass.dat is loaded under &lt;ProfileId&gt;_Classes; the classes hive is
        /// unloaded only when this is true.
        /// </summary>
        private bool _registryClassesMounted;

        public abstract string AppDataRoamingPath { get; }
        public abstract string LocalAppDataPath { get; }
        public abstract string LocalAppDataProgramsPath { get; }

        public string ProfilePath { get; }
        public string ProfileId { get; }

        /// <summary>
        /// Key name of the user's hive directly under HKEY_USERS; it stays null until
        /// MountUsersRegistryKeyFile succeeds.
        /// </summary>
        protected string RegistryMountPoint { get; set; }
        public string RegistryMountPointClasses { get; private set; }

        public abstract void CleanUserProfile(IEnumerable<string> alreadyRemovedMsiProductGuids);

        protected UserBase(string profilePath, IRegistryService registryService,
            FileSystemCleanerBase fileSystemCleaner, IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer) : base(fileSystem,
            logWrapper, stringAnonymizer)
        {
            _registryService = registryService;
            _fileSystemCleaner = fileSystemCleaner;
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
            ProfilePath = profilePath;
            ProfileId = _fileSystem.Path.GetFileName(profilePath);
        }

        protected override void DeleteSubKeyFromRegistry(string subKey)
        {
            // Passing false means a subkey that is already gone is ignored instead of raising an
            // exception.
            Registry.Users.DeleteSubKey(subKey, false);
        }

        /// <summary>
        /// Walks the product lists of both mounted hives; each subkey is handled in its own try
        /// block, so one failure does not stop the rest.
        /// </summary>
        protected override void CleanUpRegistry()
        {
            // Starts with profileid followed by _Classes because registry hive is mounted

            _logWrapper.Trace(@"Cleaning Classes\Installer\Products");
            // Path.Combine is used only to join registry paths with a backslash, giving
            // <mount>_Classes\Installer\Products, which is opened writable for deletion.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var productsKey = key.OpenSubKey(_fileSystem.Path.Combine(RegistryMountPointClasses, @"Installer\Products"), true))
            {
                if (productsKey != null)
                {
                    foreach (var item in productsKey.GetSubKeyNames())
                    {
                        try
                        {
                            RemoveProductRegistrationIfApplicable(productsKey, item);
                        }
                        catch (Exception exception)
                        {
                            _logWrapper.Error(exception);
                        }
                    }
                }
            }

            _logWrapper.Trace(@"Cleaning SOFTWARE\Microsoft\Installer\Products");
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var productsKey = key.OpenSubKey(
                _fileSystem.Path.Combine(RegistryMountPoint, @"SOFTWARE\Microsoft\Installer\Products"), true))
            {
                // Without the per-user Products key nothing can be matched, so the Features and
                // UpgradeCodes keys are left untouched.
                if (productsKey == null)
                    return;

                foreach (var item in productsKey.GetSubKeyNames())
                {
                    try
                    {
                        var removed = RemoveProductRegistrationIfApplicable(productsKey, item);
                        // Only for a product deleted just above are the Features subtree and
                        // matching UpgradeCodes entries removed; both are looked up by the same
                        // subkey name, item.
                        if (removed)
                        {
                            // As per usual get rid of the reginstalled sign
                            using (var featuresKey =
                                key.OpenSubKey(
                                    _fileSystem.Path.Combine(RegistryMountPoint, @"SOFTWARE\Microsoft\Installer\Features"), true))
                            {
                                // Passing false lets a missing Features entry pass silently, and a
                                // missing Features key is skipped by the null check.
                                featuresKey?.DeleteSubKeyTree(item, false);
                            }

                            using (var upgradeCodesKey =
                                key.OpenSubKey(
                                    _fileSystem.Path.Combine(RegistryMountPoint, @"SOFTWARE\Microsoft\Installer\UpgradeCodes"), true))
                            {
                                RemoveUpgradeKeys(upgradeCodesKey, item);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        _logWrapper.Error(x.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// An upgrade-code subkey is deleted whole when it has a value named productKeyName,
        /// together with any other values it holds; a null parent key means nothing to do.
        /// </summary>
        private static void RemoveUpgradeKeys(RegistryKey upgradesKey, string productKeyName)
        {
            if (upgradesKey == null)
                return;

            // GetSubKeyNames returns an array, so deleting subkeys inside the loop does not
            // disturb the iteration.
            var subkeyNames = upgradesKey.GetSubKeyNames();

            foreach (var upgradeSubKeyName in subkeyNames)
            {
                using (var upgradeSubKey = upgradesKey.OpenSubKey(upgradeSubKeyName))
                {
                    var productSubkeyValue = upgradeSubKey?.GetValue(productKeyName);
                    if (productSubkeyValue != null)
                        upgradesKey.DeleteSubKeyTree(upgradeSubKeyName);
                }
            }
        }

        /// <summary>
        /// Returns true only when ProductName starts with "empower" under case-sensitive ordinal
        /// comparison, so "empower 9" matches but "Empower 9" does not. The read handle is disposed
        /// before the tree is deleted.
        /// </summary>
        private bool RemoveProductRegistrationIfApplicable(RegistryKey productsKey, string item)
        {
            using (var subKey = productsKey.OpenSubKey(item))
            {
                var productName = subKey?.GetValue("ProductName") as string;
                var nameMathes = !string.IsNullOrEmpty(productName) && productName.StartsWith("empower", StringComparison.Ordinal);

                if (!nameMathes) return false;
            }

            _logWrapper.Trace($"Cleaning Product Key '{item}'");
            productsKey.DeleteSubKeyTree(item);

            return true;
        }

        /// <summary>
        /// Reads the Uninstall key of the mounted user hive through the base class's two-argument
        /// GetInstalledProducts.
        /// </summary>
        protected override IEnumerable<Product> GetInstalledProducts()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                return GetInstalledProducts(key,
                    _fileSystem.Path.Combine(RegistryMountPoint, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
            }
        }

        protected override void RemoveDependeciesForFoundInstallation(Product foundInstallation,
            IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            // Materialized once, so Contains can run for each subkey without enumerating the
            // caller's sequence again.
            var alreadyRemovedMsiProductsGuidsList = alreadyRemovedMsiProductGuids.ToList();
            // Remove dependencies
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var installerDependenciesKey = key.OpenSubKey(
                _fileSystem.Path.Combine(RegistryMountPointClasses, @"Installer\Dependencies"), true))
            {
                if (installerDependenciesKey == null)
                    return;

                // Dependency subkeys carry braces, so a ProductGuid of 1234-ABCD becomes
                // {1234-ABCD}.
                var productGuidKeyName = "{" + foundInstallation.ProductGuid + "}";

                foreach (var subkeyName in installerDependenciesKey.GetSubKeyNames())
                {
                    // A subkey is deleted when it equals that braced name or any already removed
                    // GUID, both ignoring case; list entries must match the subkey name exactly,
                    // apart from case.
                    if (subkeyName.Equals(productGuidKeyName,
                        StringComparison.OrdinalIgnoreCase) || alreadyRemovedMsiProductsGuidsList.Contains(subkeyName,
                        StringComparer.OrdinalIgnoreCase))
                    {
                        installerDependenciesKey.DeleteSubKeyTree(subkeyName);
                    }
                }
            }
        }

        protected override void CleanUpMsiFragments(ProductMsi foundInstallation)
        {
            CleanUpMsiFiles(foundInstallation);
        }

        protected override void CleanUpExeFragments(ProductExe foundInstallation)
        {
            try
            {
                // No path, or a folder that does not exist, means there is nothing to delete.
                if (string.IsNullOrWhiteSpace(foundInstallation.PackagePath) ||
                    !_fileSystem.Directory.Exists(foundInstallation.PackagePath))
                {
                    return;
                }

                // Only paths containing \Package Cache\, compared without regard to case, are
                // deleted; any other path is logged and left alone.
                if (!foundInstallation.PackagePath.ToLower().Contains(@"\Package Cache\".ToLower()))
                {
                    _logWrapper.Warn(
                        "Package Path does not contain \"\\Package Cache\\\". Ignoring this installation. Implementation needs to be added.");
                    return;
                }

                _fileSystem.Directory.Delete(foundInstallation.PackagePath, true);
            }
            catch (Exception x)
            {
                // Errors from the existence check or the recursive delete are logged with the path
                // anonymized and are not rethrown.
                _logWrapper.Error(x, $"Unable to delete package cache '{_stringAnonymizer.TryAnonymizePathOrUrl(foundInstallation.PackagePath)}'");
            }
        }

        /// <summary>
        /// Returns the HKEY_USERS key name to use, after either loading both hives or finding the
        /// hive that is already loaded.
        /// </summary>
        public string MountUsersRegistryKeyFile()
        {
            const string ntUserDatFileName = "ntuser.dat";
            const string userClassesDatFileName = @"AppData\Local\Microsoft\Windows\UsrClass.dat";

            // A second call on the same object throws while its own hive is still loaded; Dispose
            // clears the flag.
            if (_registryMounted)
            {
                // Shouldn't occur when the registry key is unmounted in a timely manner
                throw new UserRegistryAlreadyMountedException();
            }

            if (!RegAccessNtuserDat.MountUsersRegistryKeyFile(ProfileId,
                    _fileSystem.Path.Combine(ProfilePath, ntUserDatFileName)))
            {
                // Registry already mounted, we happen to run into a HIVE_EXIST error code
                // Working while the user is logged in
                RegistryMountPoint = GetMountedRegistryPath();
                // In this branch neither flag is set, so Dispose leaves the loaded hives in place;
                // the classes hive is assumed to be at <SID>_Classes without any check.
                if (string.IsNullOrEmpty(RegistryMountPoint))
                    throw new UnableToMountUserRegistryException(ProfileId);

                RegistryMountPointClasses = RegistryMountPoint + "_Classes";
            }
            else
            {
                // Both hives are named after the profile folder, e.g. user1 and user1_Classes. The
                // flag is set before the classes load, so if that load fails, Dispose still
                // unloads ntuser.dat.
                RegistryMountPoint = ProfileId;
                // we didn't mount it before so Dispose should unmount it again
                _registryMounted = true;

                if (!RegAccessNtuserDat.MountUsersRegistryKeyFile($"{RegistryMountPoint}_Classes",
                        _fileSystem.Path.Combine(ProfilePath, userClassesDatFileName)))
                {
                    throw new UnableToMountUserRegistryException(ProfileId);
                }

                _registryClassesMounted = true;
                RegistryMountPointClasses = ProfileId + "_Classes";
            }

            return RegistryMountPoint;
        }

        /// <summary>
        /// Errors from the registry service are logged and swallowed, so the profile cleanup
        /// continues.
        /// </summary>
        public void RemoveComAddinRegistrations()
        {
            _logWrapper.Trace("Deregistration of available per user addin integrations");
            try
            {
                _registryService.RemoveComAddinRegistrationsPerUser(RegistryMountPoint);
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, "Error occurred during the deletion of user addin registrations.");
            }
        }

        public override void RemoveAutorunEntries()
        {
            _logWrapper.Trace("Removing Autorun entries for user");
            try
            {
                // DeleteValue with false ignores values that are absent; a missing hive or Run key
                // returns early without error.
                using (var key = Registry.Users.OpenSubKey(RegistryMountPoint))
                using (var regKey =
                       key?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (regKey == null)
                        return;

                    regKey.DeleteValue("empowerSync", false);
                    regKey.DeleteValue("empowerAutoupdater", false);
                }
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex, "Error occured during the deletion of autorun entries");
            }
        }

        public void RemoveComClasses()
        {
            // The classes mount point is empty until MountUsersRegistryKeyFile completes; in that
            // case an error is logged instead of throwing.
            if (!string.IsNullOrEmpty(RegistryMountPointClasses))
            {
                _logWrapper.Trace("Cleaning COM Classes");
                _registryService.RemoveComClassesPerUser(RegistryMountPointClasses);
            }
            else
            {
                _logWrapper.Error("Users classes registry is not mounted!");
            }
        }

        /// <summary>
        /// Only the recursive delete is guarded; an exception while opening the registry keys
        /// propagates to CleanUserProfile and skips its remaining steps.
        /// </summary>
        public virtual void CleanSyncDataLocation()
        {
            _logWrapper.Trace("Cleaning SyncDataLocation Location");

            using (var regParent = Registry.Users.OpenSubKey(RegistryMountPoint))
            using (var syncKey = regParent?.OpenSubKey(@"SOFTWARE\empower\slides"))
            {
                if (syncKey == null)
                    return;

                var syncDataLocation = syncKey.GetValue("SyncDataLocation") as string;

                if (!string.IsNullOrWhiteSpace(syncDataLocation) &&
                    _fileSystem.Directory.Exists(syncDataLocation))
                {
                    try
                    {
                        _logWrapper.Trace(
                            $"SyncDataLocation Location (empower 8+ Sync) found '{_stringAnonymizer.TryAnonymizePathOrUrl(syncDataLocation)}'");
                        _fileSystem.Directory.Delete(syncDataLocation, true);
                    }
                    catch (Exception ex)
                    {
                        _logWrapper.Error(ex);
                    }
                }
            }
        }

        public void RemoveProductRegistryEntries()
        {
            // The hive root is passed as opened, null if the mount point key does not exist;
            // DeleteProductRegistryEntries decides what to remove below it.
            using (var key = Registry.Users.OpenSubKey(RegistryMountPoint))
            {
                _logWrapper.Trace("Cleaning users product specific registry");
                _registryService.DeleteProductRegistryEntries(key);
            }
        }

        /// <summary>
        /// Must run after mounting, because it reads ReachRootPath from the hive's Environment key;
        /// the three profile folders are processed in the order Programs, Local, Roaming.
        /// </summary>
        protected void CleanupEmpowerDirectories()
        {
            _logWrapper.Trace(
                $"Cleaning per user content in '{_stringAnonymizer.TryAnonymizePathOrUrl(LocalAppDataProgramsPath)}'");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(LocalAppDataProgramsPath);

            _logWrapper.Trace($"Cleaning per user content in '{_stringAnonymizer.TryAnonymizePathOrUrl(LocalAppDataPath)}'");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(LocalAppDataPath);

            _logWrapper.Trace($"Cleaning per user content in '{_stringAnonymizer.TryAnonymizePathOrUrl(AppDataRoamingPath)}'");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(AppDataRoamingPath);

            // Registry.GetValue returns null when the key is missing and the given default (null)
            // when the value is missing; a non-string value also becomes null through the cast.
            var reachRootPathUser =
                Registry.GetValue($@"HKEY_USERS\{RegistryMountPoint}\Environment", "ReachRootPath", null) as string;

            if (reachRootPathUser == null)
                return;

            // dedicated per user installations are supported so wee need to take care
            _logWrapper.Trace("Cleaning %ReachRootPath% installation folder");
            _fileSystemCleaner.CleanupEmpowerDataInDirectory(reachRootPathUser);
        }

        private string GetMountedRegistryPath()
        {
            // Loop through SIDs
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                using (var key = Registry.Users.OpenSubKey(sid))
                using (var subKey = key?.OpenSubKey("Volatile Environment"))
                {
                    if (subKey == null)
                        continue;

                    if (string.Equals((subKey.GetValue("USERPROFILE") as string), ProfilePath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return sid;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Unloads the main hive first, then the classes hive. Because of the early return, the
        /// classes hive is only unloaded when the main hive was also loaded by this object.
        /// </summary>
        public void UnmountUsersRegistryKeyFile()
        {
            if (!_registryMounted)
                return;

            RegAccessNtuserDat.UnmountUsersRegistryKeyFile(RegistryMountPoint);
            _registryMounted = false;
            if (!_registryClassesMounted)
                return;

            RegAccessNtuserDat.UnmountUsersRegistryKeyFile(RegistryMountPointClasses);
            _registryClassesMounted = false;
        }

        /// <summary>
        /// Only unmounts; the CleanUserProfile overrides call it from their finally blocks.
        /// </summary>
        public void Dispose()
        {
            UnmountUsersRegistryKeyFile();
        }
    }
}
