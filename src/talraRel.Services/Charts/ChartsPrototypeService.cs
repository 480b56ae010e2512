/*
 * Removes a charts prototype add-in from a machine, with separate per-user and per-machine entry
 * points. The per-user path works inside a user's hive under HKEY_USERS. It deletes add-in
 * registrations, Windows Installer feature, product and upgrade-code entries, and the product key,
 * then deletes the install directory that key recorded. The per-machine path runs the Windows
 * Installer uninstall for the fixed product code and waits for it. It then deletes the cached
 * installer folders, the machine registry entries in the 32-bit and 64-bit views, and the fixed
 * program directory.
 */
using System;
using System.IO.Abstractions;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.Charts
{
    public class ChartsPrototypeService : IChartsPrototypeService
    {
        /// <summary>
        /// Product code used as the msiexec /X argument and as the name of the uninstall key and of
        /// the cached installer folders.
        /// </summary>
        private const string PER_MACHINE_PROTOTYPE_INSTALLER_KEY = "{F7479E4E-B902-4322-BBA7-EE8CEF9BFC43}";
        private const string PER_MACHINE_DIRECTORY = @"C:\Program Files (x86)\mio.Charting.PowerPointAddin";
        /// <summary>
        /// Add-in module key names, deleted from both the per-user and the per-machine add-in keys.
        /// </summary>
        private const string MIO_PPTCHARTSPROTOTYPE_ADDINMODULE_KEY = "mio_PPTChartsPrototype.AddinModule";
        private const string ZEMPOWER_CHARTS_ADDINMODULE_KEY = "Zempower_Charts.AddinModule";


        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        public ChartsPrototypeService(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        public void RemoveChartsPrototypePerUser(string userRegistryMountPoint)
        {
            // The user root is opened read-only, and the helper methods open their own subkeys
            // writable for deletion.
            using (var currentMountRegistryKey = Registry.Users.OpenSubKey(userRegistryMountPoint, false))
            {
                try
                {
                    _logWrapper.Trace("Cleaning charts prototype...");
                    // The steps run in order and share one try block, so an exception in any step
                    // skips the steps after it and is only logged.
                    CleanAddinRegistration(currentMountRegistryKey);
                    CleanInstallerRegistration(currentMountRegistryKey);
                    string productCostumizedInstallationPath = CleanProductRegistryEntryAndGetInstallPath(currentMountRegistryKey);
                    // Nothing more happens when no path was recorded or the directory is already
                    // gone.
                    if (string.IsNullOrWhiteSpace(productCostumizedInstallationPath) || !_fileSystem.Directory.Exists(productCostumizedInstallationPath))
                        return;
                    _logWrapper.Trace("Deleting costumized product specific installation directory '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(productCostumizedInstallationPath));
                    // The recursive delete removes the whole recorded directory, contents
                    // included.
                    _fileSystem.Directory.Delete(productCostumizedInstallationPath, true);
                }
                catch (Exception ex)
                {
                    _logWrapper.Error(ex, "Error occured while removing charts prototype!");
                }
            }
        }

        /// <summary>
        /// Returns the Installed value of the matching product subkey. It returns null when the
        /// parent key or the subkey is missing, or when the value is not a string.
        /// </summary>
        private string CleanProductRegistryEntryAndGetInstallPath(RegistryKey userRootKey)
        {
            string costumizedInstallationPath = null;
            using (var mioRegistryKey = userRootKey.OpenSubKey(@"SOFTWARE\cydadex", true))
            {
                if (mioRegistryKey == null)
                    return costumizedInstallationPath;
                // GetSubKeyNames returns an array snapshot, so deleting a subkey inside the loop
                // does not disturb the iteration.
                foreach (var subKeyName in mioRegistryKey.GetSubKeyNames())
                {
                    if (subKeyName.Equals("mio.Charting.PowerPointAddin", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var productSubKey = mioRegistryKey.OpenSubKey(subKeyName))
                        {
                            // The value is read before the tree below it is deleted; reversing
                            // these steps would lose the path.
                            costumizedInstallationPath = productSubKey?.GetValue("Installed", null) as string;
                        }
                        _logWrapper.Trace("Deleting product sepecific registry entry " + subKeyName);
                        // Passing false keeps the delete silent when the subkey is already gone,
                        // and the same holds for every DeleteSubKeyTree call here.
                        mioRegistryKey.DeleteSubKeyTree(subKeyName, false);
                    }
                }
            }
            return costumizedInstallationPath;
        }

        /// <summary>
        /// Deletes Windows Installer entries under the user's Features, Products and UpgradeCodes
        /// keys whose names match fixed packed identifiers, compared without case.
        /// </summary>
        private void CleanInstallerRegistration(RegistryKey userRootKey)
        {
            using (var installerRootKey = userRootKey.OpenSubKey(@"SOFTWARE\Microsoft\Installer", true))
            {
                if (installerRootKey == null)
                    return;
                using (var featuresRootKey = installerRootKey.OpenSubKey("Features", true))
                {
                    // A missing Features or Products key yields an empty name array, so that part
                    // is skipped without error.
                    foreach (var subKeyName in featuresRootKey?.GetSubKeyNames() ?? new string[0])
                    {
                        if (subKeyName.Equals( "E4E9747F209B2234BB7AEEC8FEB9CF34", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.Equals( "1F623E91B59C86948A2AF5592F857B1C", StringComparison.OrdinalIgnoreCase))
                        {
                            _logWrapper.Trace("Deleting Installer\\Features " + subKeyName);
                            featuresRootKey.DeleteSubKeyTree(subKeyName, false);
                        }
                    }
                }
                using (var productInstallerKey = installerRootKey.OpenSubKey("Products", true))
                {
                    foreach (var subKeyName in productInstallerKey?.GetSubKeyNames() ?? new string[0])
                    {
                        if (subKeyName.Equals("E4E9747F209B2234BB7AEEC8FEB9CF34", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.Equals("1F623E91B59C86948A2AF5592F857B1C", StringComparison.OrdinalIgnoreCase))
                        {
                            _logWrapper.Trace("Deleting Installer\\Products " + subKeyName);
                            productInstallerKey.DeleteSubKeyTree(subKeyName, false);
                        }
                    }
                }
                using (var upgradeCodeKey = installerRootKey.OpenSubKey("UpgradeCodes", true))
                {
                    // UpgradeCodes is the last step, so returning here skips nothing.
                    if (upgradeCodeKey == null)
                        return;
                    foreach (var subKeyName in upgradeCodeKey.GetSubKeyNames())
                    {
                        // The upgrade-code list pairs one identifier also used above with one used
                        // only here.
                        if (subKeyName.Equals("B7B9D4157B479F14AACF6CFC25AB03DF", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.Equals("E4E9747F209B2234BB7AEEC8FEB9CF34", StringComparison.OrdinalIgnoreCase))
                        {
                            _logWrapper.Trace("Deleting Installer\\UpgradeCodes " + subKeyName);
                            upgradeCodeKey.DeleteSubKeyTree(subKeyName, false);
                        }
                    }
                }
            }
        }

        private void CleanAddinRegistration(RegistryKey userRootKey)
        {
            // A null user root, which OpenSubKey returns for a missing mount point, ends this step
            // quietly.
            if (userRootKey == null)
                return;

            using (var addinsRootKey = userRootKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\PowerPoint\Addins", true))
            {
                if (addinsRootKey == null)
                    return;
                foreach (var subKeyName in addinsRootKey.GetSubKeyNames())
                {
                    // Either of the two known module names is deleted, whatever its case.
                    if (subKeyName.Equals(MIO_PPTCHARTSPROTOTYPE_ADDINMODULE_KEY, StringComparison.OrdinalIgnoreCase) ||
                        subKeyName.Equals(ZEMPOWER_CHARTS_ADDINMODULE_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        _logWrapper.Trace("Deleting Addin integration of " + subKeyName);
                        addinsRootKey.DeleteSubKeyTree(subKeyName, false);
                    }
                }
            }
        }

        public void RemoveChartsPrototypePerMachine()
        {
            // The uninstaller is waited for before its cached installer files, registry entries
            // and program directory are removed. There is no try block here, so exceptions other
            // than those caught inside RemovePerMachineInstallerPath reach the caller.
            RunPerMachineUninstaller();
            RemovePerMachineInstallerPath();
            CleanPerMachineRegistry();
            if (_fileSystem.Directory.Exists(PER_MACHINE_DIRECTORY))
            {
                _fileSystem.Directory.Delete(PER_MACHINE_DIRECTORY, true);
            }
        }

        private static void CleanPerMachineRegistry()
        {
            // In the 32-bit view, the uninstall entry and both add-in module keys are deleted.
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var uninstallHive = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    // Null-conditional calls skip hives that do not exist.
                    uninstallHive?.DeleteSubKeyTree(PER_MACHINE_PROTOTYPE_INSTALLER_KEY, false);
                }
                using (var officeAddinRegistrationHive = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\PowerPoint\AddIns", true))
                {
                    officeAddinRegistrationHive?.DeleteSubKeyTree(MIO_PPTCHARTSPROTOTYPE_ADDINMODULE_KEY, false);
                    officeAddinRegistrationHive?.DeleteSubKeyTree(ZEMPOWER_CHARTS_ADDINMODULE_KEY, false);
                }
            }
            // In the 64-bit view, both add-in module keys and the product subkey are deleted. The
            // uninstall entry is touched only in the 32-bit view, and the product subkey only in
            // the 64-bit one.
            using (var localMachine64BitKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var officeAddinRegistrationHive64Bit = localMachine64BitKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\PowerPoint\AddIns", true))
                {
                    officeAddinRegistrationHive64Bit?.DeleteSubKeyTree(MIO_PPTCHARTSPROTOTYPE_ADDINMODULE_KEY, false);
                    officeAddinRegistrationHive64Bit?.DeleteSubKeyTree(ZEMPOWER_CHARTS_ADDINMODULE_KEY, false);
                }
                using (var mioRegistrationHive = localMachine64BitKey.OpenSubKey(@"SOFTWARE\cydadex", true))
                {
                    mioRegistrationHive?.DeleteSubKeyTree("mio.Charting.PowerPointAddin", false);
                }
            }
        }

        private void RunPerMachineUninstaller()
        {
            _logWrapper.Trace("Running uninstaller...");
            // msiexec is looked up in the system directory. If it is absent, only a warning is
            // logged and the per-machine removal goes on.
            var msiexec = _fileSystem.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            if (_fileSystem.File.Exists(msiexec))
            {
                // The quiet uninstall is awaited so the later deletions run after it finishes,
                // whatever its outcome; a null process is tolerated.
                using (var process = System.Diagnostics.Process.Start(msiexec, $"/X{PER_MACHINE_PROTOTYPE_INSTALLER_KEY} /quiet"))
                    process?.WaitForExit();
            }
            else
            {
                _logWrapper.Warn("Could not run uninstaller because '{0}' was not found!", _stringAnonymizer.TryAnonymizePathOrUrl(msiexec));
            }
        }

        private void RemovePerMachineInstallerPath()
        {
            // The cached installer folder is named by the product code. A failure deleting it is
            // logged, and the package cache is still cleaned.
            const string perMachineDatabasePath = @"C:\Windows\Installer\" + PER_MACHINE_PROTOTYPE_INSTALLER_KEY;
            try
            {
                if (_fileSystem.Directory.Exists(perMachineDatabasePath))
                    _fileSystem.Directory.Delete(perMachineDatabasePath, true);
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Unable to delete installer path '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(perMachineDatabasePath));
            }
            const string packageCache = @"C:\ProgramData\Package Cache\";
            if (!_fileSystem.Directory.Exists(packageCache))
                return;
            foreach (var dir in _fileSystem.Directory.GetDirectories(packageCache))
            {
                // Top-level package-cache folders whose names begin with the product code match.
                // The comparison is ordinal, so case must agree, and a folder named with the code
                // plus any suffix qualifies.
                if (_fileSystem.Path.GetFileName(dir).StartsWith(PER_MACHINE_PROTOTYPE_INSTALLER_KEY, StringComparison.Ordinal))
                {
                    // Each folder is deleted in its own try, so one failure leaves the rest still
                    // to be tried.
                    try
                    {
                        _logWrapper.Trace("Deleting PackageCache: '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(dir));
                        _fileSystem.Directory.Delete(dir, true);
                    }
                    catch (Exception e)
                    {
                        _logWrapper.Error(e, "Unable to delete PackageCache file");
                    }
                }
            }
        }
    }
}
