/*
 * Applies the base removal pass to the machine-wide scope: products are read from the 32-bit HKLM
 * Uninstall key, while the Installer Classes and UserData keys are cleaned in the 64-bit view. MSI
 * products are uninstalled and their UserData keys pruned; EXE products run their quiet uninstall
 * command and lose their Package Cache folder. The final CleanUpRegistry sweep deletes
 * Classes\Installer Products entries by ProductName together with their Features and UpgradeCodes.
 * It then prunes UserData product and component keys found through install properties or component
 * paths. Autorun values and the Start Menu folder are removed only through their own public
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using talraRel.Services.Products;
using Microsoft.Win32;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.Installer
{
    public class LocalMachineInstallerHandler : EmpowerInstallerHandlerBase
    {
        /// <summary>
        /// Kept here because the base class's fields are private.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        private const string CONST_REGPATH_PACKAGEKEYROOT = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData";

        public LocalMachineInstallerHandler(IFileSystem fileSystem, ILogWrapper logWrapper,
            IStringAnonymizer stringAnonymizer) : base(fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        /// <summary>
        /// Deletes the autorun value in both the 64-bit and the 32-bit registry view, since the two
        /// views can map to different Run keys. Both views share one try block, so a failure in the
        /// 64-bit view skips the 32-bit one.
        /// </summary>
        public override void RemoveAutorunEntries()
        {
            try
            {
                using (var localMachineBaseKey =
                       RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RemoveAutorunEntiresForRegistryView(localMachineBaseKey);
                }

                using (var localMachineBaseKey =
                       RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    RemoveAutorunEntiresForRegistryView(localMachineBaseKey);
                }
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Error occured during the deletion of autorun entries");
            }
        }

        /// <summary>
        /// Deletes the machine-wide Start Menu programs folder of the product recursively; a
        /// missing folder does nothing, and any error is logged.
        /// </summary>
        public override void RemoveStartMenuEntries()
        {
            const string empowerMenuEntry =
                "C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\empower";

            try
            {
                if (_fileSystem.Directory.Exists(empowerMenuEntry))
                {
                    _fileSystem.Directory.Delete(empowerMenuEntry, true);
                }
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Error occured while deleting start menu entries.");
            }
        }


        /// <summary>
        /// The registry cleanup runs after the uninstaller, and it also runs when msiexec was not
        /// found and the file cleanup returned early.
        /// </summary>
        protected override void CleanUpMsiFragments(ProductMsi foundInstallation)
        {
            CleanUpMsiFiles(foundInstallation);
            CleanUpRegistryFromFoundInstallation(foundInstallation);
        }

        protected override void CleanUpExeFragments(ProductExe foundInstallation)
        {
            _logWrapper.Trace("Running uninstaller...");
            if (!string.IsNullOrEmpty(foundInstallation.QuietUninstallCommand))
            {
                var uninstallParameters = string.Empty;

                // Splits the command on double quotes, e.g. "C:\x\setup.exe" /uninstall /quiet
                // gives [C:\x\setup.exe, " /uninstall /quiet"], so the quoted part is the program
                // and the next part its arguments. An unquoted command stays whole and is treated
                // as the program path.
                var uninstallCommandParts =
                    foundInstallation.QuietUninstallCommand.Split(new[] { "\"" },
                        StringSplitOptions.RemoveEmptyEntries);
                var uninstaller = uninstallCommandParts[0];
                if (uninstallCommandParts.Length > 1)
                    uninstallParameters = uninstallCommandParts[1];

                // The uninstaller is awaited before its package folder is deleted below.
                if (_fileSystem.File.Exists(uninstaller))
                    using (var process = Process.Start(uninstaller, uninstallParameters))
                        process?.WaitForExit();
                else
                    _logWrapper.Warn(
                        $"Referenced uninstaller not found '{_stringAnonymizer.TryAnonymizePathOrUrl(uninstaller)}'.");
            }
            else
            {
                _logWrapper.Warn("No quiet uninstall information available.");
            }

            try
            {
                // A blank or nonexistent PackagePath ends the cleanup here; the caller still
                // deletes the uninstall key.
                if (string.IsNullOrWhiteSpace(foundInstallation.PackagePath) ||
                    !_fileSystem.Directory.Exists(foundInstallation.PackagePath))
                    return;

                // Only folders under the machine Package Cache root are deleted; any other path is
                // logged and left in place. The comparison is ordinal, so letter case must match.
                if (!foundInstallation.PackagePath.StartsWith("C:\\ProgramData\\Package Cache\\",
                        StringComparison.Ordinal))
                {
                    _logWrapper.Error(
                        "Package Path does not start with \"C:\\ProgramData\\Package Cache\\\". Ignoring this installation. Implementation needs to be added.");
                    return;
                }

                _fileSystem.Directory.Delete(foundInstallation.PackagePath, true);
            }
            catch (Exception e)
            {
                _logWrapper.Error(e,
                    $"Unable to delete package cache '{_stringAnonymizer.TryAnonymizePathOrUrl(foundInstallation.PackagePath)}'");
            }
        }

        /// <summary>
        /// With false, a missing key is ignored; a key that still has subkeys throws, and
        /// CleanupInstaller catches that.
        /// </summary>
        protected override void DeleteSubKeyFromRegistry(string subKey)
        {
            Registry.LocalMachine.DeleteSubKey(subKey, false);
        }

        /// <summary>
        /// Products entries are cleaned before UserData, both in the 64-bit view, through one
        /// shared base key that is disposed afterwards.
        /// </summary>
        protected override void CleanUpRegistry()
        {
            _logWrapper.Trace("Cleaning Classes\\Installer\\Products");
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            CleanupProductEntries(localMachineBaseKey);
            CleanupUserDataEntries(localMachineBaseKey);
        }

        /// <summary>
        /// Deletes the Dependencies subkey named by the braced GUID, e.g. {1234}.
        /// </summary>
        protected override void RemoveDependeciesForFoundInstallation(Product foundInstallation,
            IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            _logWrapper.Trace("Cleaning Classes\\Installer\\Dependencies");
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using var installerDependenciesKey =
                localMachineBaseKey.OpenSubKey("SOFTWARE\\Classes\\Installer\\Dependencies", true);
            if (installerDependenciesKey == null)
                return;

            var productGuidWithBrackets = $"{{{foundInstallation.ProductGuid}}}";
            // An exact, case-sensitive name match ensures DeleteSubKeyTree is only called on a key
            // that exists.
            if(installerDependenciesKey.GetSubKeyNames().Contains(productGuidWithBrackets))
            {
                _logWrapper.Trace($"Cleaning Classes\\Installer\\Dependencies\\{productGuidWithBrackets}");
                installerDependenciesKey.DeleteSubKeyTree(productGuidWithBrackets);
            }
        }

        /// <summary>
        /// The base helper fills its list before returning, so disposing the base key here does not
        /// affect the lazily ordered result.
        /// </summary>
        protected override IEnumerable<Product> GetInstalledProducts()
        {
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            return GetInstalledProducts(localMachineBaseKey, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
        }

        /// <summary>
        /// For each per-user entry, collects the product keys whose InstallProperties identify the
        /// product family plus the entries referenced by matching component paths. For each
        /// distinct name, it cleans components before the product key; duplicates are removed
        /// because one product can appear in both lists.
        /// </summary>
        private void CleanupUserDataEntries(RegistryKey localMachineBaseKey)
        {
            using (var installerUserDataKey = localMachineBaseKey.OpenSubKey(CONST_REGPATH_PACKAGEKEYROOT))
            {
                if (installerUserDataKey == null)
                    return;

                var userDataKeyNames =
                    installerUserDataKey.GetSubKeyNames().ToList();
                foreach (var userEntry in userDataKeyNames)
                {
                    _logWrapper.Trace(
                        $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}");

                    var empowerInstallEntries = GetEmpowerProductKeys(installerUserDataKey, userEntry);
                    empowerInstallEntries.AddRange(GetOrphanedComponentKeys(installerUserDataKey, userEntry));

                    foreach (var installerEntry in empowerInstallEntries.Distinct())
                    {
                        _logWrapper.Trace(
                            $"Cleanup component entries '{installerEntry}' in '{CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}\\Products'");
                        CleanComponentKeys(installerUserDataKey, userEntry, installerEntry);
                        _logWrapper.Trace(
                            $"Cleanup installer entry '{installerEntry}' in '{CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}\\Products'");
                        CleanProductsKeys(installerUserDataKey, userEntry, installerEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value names of component keys whose value is a string path inside one of the
        /// product's install folders; a value under name ABCD that points into such a folder adds
        /// ABCD.
        /// </summary>
        private IEnumerable<string> GetOrphanedComponentKeys(RegistryKey installerUserDataKey, string userEntry)
        {
            var installerKeys = new List<string>();

            using var userEntryKey = installerUserDataKey.OpenSubKey(userEntry);
            using var userDataComponentsKey =
                userEntryKey?.OpenSubKey("Components");
            if (userDataComponentsKey == null)
            {
                _logWrapper.Trace($"UserData entry '{userEntry}' does not contain a Components sub key.");
                return installerKeys;
            }

            var packageKeys = userDataComponentsKey.GetSubKeyNames();
            foreach (var packageKeyName in packageKeys)
            {
                using var componentKey = userDataComponentsKey.OpenSubKey(packageKeyName);
                if (componentKey == null)
                    continue;
                var componentKeyValueNames = componentKey.GetValueNames();
                installerKeys.AddRange(componentKeyValueNames.Where(x => IsEmpowerComponent(componentKey.GetValue(x)))
                    .Distinct());
            }

            return installerKeys.Distinct();
        }

        /// <summary>
        /// Non-string values never match, and the substring tests are case-sensitive.
        /// </summary>
        private bool IsEmpowerComponent(object value)
        {
            if (!(value is string stringValue))
                return false;
            return stringValue.Contains("AppData\\Local\\Programs\\empower\\") ||
                   stringValue.Contains("Program Files (x86)\\empower\\");

        }

        /// <summary>
        /// Returns the names of Products subkeys whose InstallProperties pass
        /// GetInstallerInformation's display name and publisher test; keys without
        /// InstallProperties are skipped.
        /// </summary>
        private List<string> GetEmpowerProductKeys(RegistryKey installerUserDataKey, string userEntry)
        {
            var detectedEntries = new List<string>();

            using var userEntryKey = installerUserDataKey.OpenSubKey(userEntry);
            using var userDataProductsKey =
                userEntryKey?.OpenSubKey("Products");
            if (userDataProductsKey == null)
            {
                _logWrapper.Trace($"UserData entry '{userEntry}' does not contain a Products sub key.");
                return detectedEntries;
            }

            var productKeyNames = userDataProductsKey.GetSubKeyNames();
            foreach (var productKeyName in productKeyNames)
            {
                _logWrapper.Trace(
                    $"Checking if '{productKeyName}' is an empower entry.");
                using var productKey = userDataProductsKey.OpenSubKey(productKeyName);
                using var installPropertiesKey = productKey?.OpenSubKey("InstallProperties");
                if (installPropertiesKey == null)
                    continue;

                var installerInformation = GetInstallerInformation(installPropertiesKey, productKeyName);

                if (!installerInformation.IsEmpowerInstaller)
                {
                    _logWrapper.Trace(
                        $"'{productKeyName}' is not an empower installer entry. It can stay.");
                    continue;
                }

                _logWrapper.Trace(
                    $"'{productKeyName}' is an empower installer entry. Therefore it should get removed.");

                detectedEntries.Add(productKeyName);
            }

            return detectedEntries;
        }

        /// <summary>
        /// Deletes Classes\Installer Products entries whose ProductName starts with the product
        /// prefix (case-sensitive), along with the Features key of the same name and every
        /// UpgradeCodes key holding a value by that name. Each product's deletions share one try
        /// block, so a failed product key delete skips that product's Features and UpgradeCodes
        /// cleanup but not the next product.
        /// </summary>
        private void CleanupProductEntries(RegistryKey localMachineBaseKey)
        {
            using var installerProductsKey =
                localMachineBaseKey.OpenSubKey("SOFTWARE\\Classes\\Installer\\Products", true);
            if (installerProductsKey == null)
                return;

            var productKeys = installerProductsKey.GetSubKeyNames();
            foreach (var productKeyName in productKeys)
            {
                bool productIsEmpower;
                // The product key is closed before its tree is deleted below.
                using (var productKey = installerProductsKey.OpenSubKey(productKeyName, true))
                {
                    var productName = productKey?.GetValue("ProductName") as string;
                    productIsEmpower = !string.IsNullOrEmpty(productName) &&
                                       productName.StartsWith("empower", StringComparison.Ordinal);
                }

                if (!productIsEmpower)
                    continue;

                try
                {
                    RemoveProductKey(installerProductsKey, productKeyName);
                    RemoveFeaturesKeyForProduct(productKeyName);
                    RemoveUpgradeCodesForProduct(productKeyName);
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e, "");
                }
            }
        }

        private void RemoveAutorunEntiresForRegistryView(RegistryKey baseKey)
        {
            using var runKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // A missing Run key is covered by the null check, and a missing value by passing
            // false.
            runKey?.DeleteValue("empowerSync", false);
        }

        private void RemoveProductKey(RegistryKey productsKey, string productKeyName)
        {
            _logWrapper.Trace(
                $"Cleaning Classes\\Installer\\Products\\{productKeyName}");
            productsKey.DeleteSubKeyTree(productKeyName);
        }

        /// <summary>
        /// Deletes each UpgradeCodes subkey that has a value named productKeyName, even when that
        /// subkey also holds values for other products.
        /// </summary>
        private void RemoveUpgradeCodesForProduct(string productKeyName)
        {
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using var installerUpgradeCodesKey =
                localMachineBaseKey.OpenSubKey("SOFTWARE\\Classes\\Installer\\UpgradeCodes", true);
            if (installerUpgradeCodesKey == null)
                return;

            var upgradeCodeKeys = installerUpgradeCodesKey.GetSubKeyNames();
            foreach (var upgradeCodeKeyName in upgradeCodeKeys)
            {
                using var upgradeCodeKey = installerUpgradeCodesKey.OpenSubKey(upgradeCodeKeyName);
                var entryValue = upgradeCodeKey?.GetValue(productKeyName);
                if (entryValue == null)
                    continue;

                _logWrapper.Trace(
                    $"Cleaning Classes\\Installer\\UpgradeCodes\\{upgradeCodeKeyName}");
                installerUpgradeCodesKey.DeleteSubKeyTree(upgradeCodeKeyName);
            }
        }

        private void RemoveFeaturesKeyForProduct(string productKeyName)
        {
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using var installerFeaturesKey =
                localMachineBaseKey.OpenSubKey("SOFTWARE\\Classes\\Installer\\Features", true);
            if (installerFeaturesKey == null)
                return;

            _logWrapper.Trace(
                $"Cleaning Classes\\Installer\\Features\\{productKeyName}");
            // Passing false makes a product without a Features key a no-op.
            installerFeaturesKey.DeleteSubKeyTree(productKeyName, false);
        }
    }
}
