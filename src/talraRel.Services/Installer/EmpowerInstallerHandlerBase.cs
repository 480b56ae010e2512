/*
 * Finds this product family's uninstall entries in a registry Uninstall key, sorts each into MSI
 * or EXE, and runs a removal pass over them through abstract steps that derived handlers supply.
 * CleanupInstaller gets products from GetInstalledProducts, runs the type-specific fragment
 * cleanup, deletes the uninstall key and removes dependency entries for each product, then
 * finishes with one general registry sweep. The shared helpers run msiexec, delete Windows
 * Installer cache, package files and Package Cache folders, and prune UserData Products and
 * Components keys under the 64-bit HKLM view. During discovery each MSI product collects its local
 * package files and its UserData product key name, and the later registry cleanup depends on that
 * key name.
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
    /// <summary>
    /// RemoveAutorunEntries and RemoveStartMenuEntries are not part of the CleanupInstaller pass
    /// and run only when called directly.
    /// </summary>
    public abstract class EmpowerInstallerHandlerBase : IEmpowerInstallerHandler
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        /// <summary>
        /// Root of the Windows Installer per-user data under HKLM; each child is a per-user entry
        /// with Products and Components subkeys that the cleanup helpers walk.
        /// </summary>
        private const string CONST_REGPATH_PACKAGEKEYROOT = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData";

        protected EmpowerInstallerHandlerBase(IFileSystem fileSystem, ILogWrapper logWrapper,
            IStringAnonymizer stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        /// <summary>
        /// Returns the brace-wrapped GUIDs of the MSI products handled in this pass; EXE products
        /// and entries of unknown type add nothing to the result.
        /// </summary>
        public IEnumerable<string> CleanupInstaller(IEnumerable<string> alreadyRemovedMsiProductGuids)
        {
            // Materialised once because the same list is handed to the dependency step for every
            // product; an empty input is allowed.
            var guidList = alreadyRemovedMsiProductGuids.ToList();
            var finalRemovedInstallerGuids = new List<string>();
            // GetInstalledProducts yields EXE products before MSI ones, so EXE uninstallers run
            // before any msiexec uninstall.
            foreach (var foundInstallation in GetInstalledProducts())
            {
                _logWrapper.Trace($"Cleaning installation of {foundInstallation.DisplayName}");

                if (foundInstallation is ProductMsi msiProduct)
                {
                    CleanUpMsiFragments(msiProduct);
                    // The GUID is stored with braces, e.g. ProductGuid 1234 is returned as {1234},
                    // the same form used for msiexec /X and the Dependencies key.
                    finalRemovedInstallerGuids.Add($"{{{msiProduct.ProductGuid}}}");
                }
                else if (foundInstallation is ProductExe exeProduct)
                {
                    CleanUpExeFragments(exeProduct);
                }
                else
                {
                    _logWrapper.Warn("Could not determine installer type of installation. Skipping.");
                    // A product of unknown type also skips uninstall-key deletion and dependency
                    // removal.
                    continue;
                }

                // If the uninstall key cannot be deleted, the error is logged and dependency
                // removal and the remaining products still go ahead.
                try
                {
                    DeleteSubKeyFromRegistry(foundInstallation.RegPath);
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e, $"Unable to remove uninstall information {foundInstallation.RegPath}");
                }

                RemoveDependeciesForFoundInstallation(foundInstallation, guidList);
            }

            // Runs once after every product has been handled, and also runs when no product was
            // found.
            CleanUpRegistry();

            return finalRemovedInstallerGuids;
        }

        /// <summary>
        /// Does nothing by default; a derived handler overrides it for its own scope.
        /// </summary>
        public virtual void RemoveStartMenuEntries()
        {
        }

        /// <summary>
        /// Receives the product's RegPath, which is the Uninstall location joined with the
        /// product's subkey name and is relative to the hive the derived class uses.
        /// </summary>
        protected abstract void DeleteSubKeyFromRegistry(string subKey);

        protected abstract void CleanUpMsiFragments(ProductMsi foundInstallation);

        protected abstract void CleanUpExeFragments(ProductExe foundInstallation);

        protected abstract void CleanUpRegistry();

        /// <summary>
        /// Searches for installed products in the registry
        /// </summary>
        /// <returns>A list of all found</returns>
        protected abstract IEnumerable<Product> GetInstalledProducts();

        protected abstract void RemoveDependeciesForFoundInstallation(Product foundInstallation,
            IEnumerable<string> alreadyRemovedMsiProductGuids);

        public abstract void RemoveAutorunEntries();

        /// <summary>
        /// Uninstalls the product with msiexec /X{guid} /quiet from the system directory and waits
        /// for it to exit, then removes leftovers: the Windows Installer folder named after the
        /// braced GUID, every path in PackageFiles, and each Package Cache folder whose name starts
        /// with the braced GUID. If msiexec is missing, it logs and returns before deleting
        /// anything; each failed deletion is logged and the loop goes on.
        /// </summary>
        internal void CleanUpMsiFiles(ProductMsi foundInstallation)
        {
            _logWrapper.Trace("Running uninstaller...");
            var uninstaller = _fileSystem.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            // Process.Start can return null, hence the null-conditional call; waiting for exit
            // keeps the deletions below from running while the uninstaller still works.
            if (_fileSystem.File.Exists(uninstaller))
                using (var process = Process.Start(uninstaller, $"/X{{{foundInstallation.ProductGuid}}} /quiet"))
                    process?.WaitForExit();
            else
            {
                _logWrapper.Warn(
                    $"Could not run uninstaller because '{_stringAnonymizer.TryAnonymizePathOrUrl(uninstaller)}' was not found!");
                return;
            }

            //delete WindowsInstaller cache
            var installerPath = $"C:\\Windows\\Installer\\{{{foundInstallation.ProductGuid}}}";
            // A failed cache folder delete is logged and does not stop the package file removal.
            try
            {
                if (_fileSystem.Directory.Exists(installerPath))
                    _fileSystem.Directory.Delete(installerPath, true);
            }
            catch (Exception e)
            {
                _logWrapper.Error(e,
                    $"Unable to delete installer path '{_stringAnonymizer.TryAnonymizePathOrUrl(installerPath)}'");
            }

            //remove package files
            foreach (var packageFile in foundInstallation.PackageFiles)
            {
                try
                {
                    // A PackageFiles entry may be a folder or a file, so both are tested; a path
                    // that is neither is passed over silently.
                    if (_fileSystem.Directory.Exists(packageFile))
                        _fileSystem.Directory.Delete(packageFile, true);
                    else if (_fileSystem.File.Exists(packageFile))
                        _fileSystem.File.Delete(packageFile);
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e,
                        $"Unable to delete package filepath '{_stringAnonymizer.TryAnonymizePathOrUrl(packageFile)}'");
                }
            }

            // Matched as a name prefix, e.g. with ProductGuid 1234 a folder named {1234}v2
            // matches, while one named 1234 does not.
            var packageCacheProductGuid = $"{{{foundInstallation.ProductGuid}}}";
            // Without a Package Cache folder there is nothing left to scan.
            if (!_fileSystem.Directory.Exists("C:\\ProgramData\\Package Cache\\")) return;
            var packageCachePath = _fileSystem.Directory.GetDirectories("C:\\ProgramData\\Package Cache\\");
            foreach (var path in packageCachePath)
            {
                // The comparison is ordinal, so the GUID's letter case must match the folder name
                // exactly.
                if (_fileSystem.Path.GetFileName(path).StartsWith(packageCacheProductGuid,
                        StringComparison.Ordinal))
                {
                    try
                    {
                        _logWrapper.Trace(
                            $"Deleting PackageCache '{_stringAnonymizer.TryAnonymizePathOrUrl(path)}'");
                        _fileSystem.Directory.Delete(path, true);
                    }
                    catch (Exception e)
                    {
                        _logWrapper.Error(e, "Unable to delete PackageCache file");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the product's Products and Components keys under every per-user UserData entry,
        /// using the key name recorded during discovery in RegMsiInstallerEntry; without that name
        /// it does nothing. Every exception is swallowed, so registry errors here do not stop the
        /// caller.
        /// </summary>
        internal void CleanUpRegistryFromFoundInstallation(ProductMsi foundInstallation)
        {
            try
            {
                if (string.IsNullOrEmpty(foundInstallation.RegMsiInstallerEntry))
                    return;

                // Uses the 64-bit view, the same view AttachInstallerInformationFromRegistry used
                // to find RegMsiInstallerEntry.
                using var localMachineBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64);

                using var installerUserDataKey = localMachineBaseKey.OpenSubKey(CONST_REGPATH_PACKAGEKEYROOT);
                // UserData itself is opened read-only; the helpers open the writable child keys
                // they delete from.
                if (installerUserDataKey == null) return;

                _logWrapper.Trace(
                    $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}");
                var userDataSubKeyNames = installerUserDataKey.GetSubKeyNames();
                foreach (var userEntry in userDataSubKeyNames)
                {
                    CleanProductsKeys(installerUserDataKey, userEntry, foundInstallation.RegMsiInstallerEntry);
                    CleanComponentKeys(installerUserDataKey, userEntry, foundInstallation.RegMsiInstallerEntry);
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Opens uninstallKeyLocation under rootKey and turns each accepted subkey into a
        /// ProductMsi or ProductExe; a missing key yields an empty result. It keeps only entries
        /// that GetInstallerInformation marks as this product family with a known type.
        /// </summary>
        protected IEnumerable<Product> GetInstalledProducts(RegistryKey rootKey, string uninstallKeyLocation)
        {
            var installedProducts = new List<Product>();
            using (var key = rootKey.OpenSubKey(uninstallKeyLocation, true))
            {
                if (key == null) return installedProducts;

                var subKeyNames = key.GetSubKeyNames();
                foreach (var installItem in subKeyNames)
                {
                    using var subKey = key.OpenSubKey(installItem, false);
                    var installerInformation = GetInstallerInformation(subKey, installItem);

                    // Entries that fail the name or publisher test come back as a default
                    // InstallerInformation with IsEmpowerInstaller false and are skipped here.
                    if (!installerInformation.IsEmpowerInstaller || installerInformation.InstallerType ==
                        InstallerType.Unkown)
                        continue;

                    Product product;

                    // The type comes from the UninstallString prefix: one starting with msiexec
                    // gives MSI, anything else (including blank) gives EXE.
                    if (installerInformation.InstallerType == InstallerType.Msi)
                        product = GetMsiInstaller(installerInformation, uninstallKeyLocation, installItem, subKey);
                    else
                        product = GetExeInstaller(installerInformation, uninstallKeyLocation, installItem, subKey);

                    installedProducts.Add(product);

                    try
                    {
                        subKey?.Dispose();
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }

            // false sorts before true, so ProductExe entries come first, and the stable OrderBy
            // keeps registry order within each group, e.g. [Msi A, Exe B, Msi C] becomes [Exe B,
            // Msi A, Msi C].
            return installedProducts.OrderBy(p => p is ProductMsi);
        }

        /// <summary>
        /// Deletes the whole Products\installerEntry tree under one per-user entry; if the Products
        /// key or the product key is missing, it leaves everything as is.
        /// </summary>
        protected void CleanProductsKeys(RegistryKey installerUserDataKey, string userEntry, string installerEntry)
        {
            _logWrapper.Trace(
                $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}");

            using var userDataProductsKey =
                installerUserDataKey.OpenSubKey(_fileSystem.Path.Combine(userEntry, "Products"), true);
            if (userDataProductsKey == null) return;

            _logWrapper.Trace(
                $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}\\Products\\{installerEntry}");

            // Opened only as an existence test, because DeleteSubKeyTree throws for a missing key.
            using var productKey = userDataProductsKey.OpenSubKey(installerEntry);
            if (productKey != null) userDataProductsKey.DeleteSubKeyTree(installerEntry);
        }

        /// <summary>
        /// Removes an installerEntry tree directly under Components, then removes the value named
        /// installerEntry from every component subkey and deletes each component left with no
        /// values. For example, a component with values for entries A and B loses A and stays; one
        /// holding only A is deleted.
        /// </summary>
        protected void CleanComponentKeys(RegistryKey installerUserDataKey, string userEntry, string installerEntry)
        {
            using var userDataComponentsKey =
                installerUserDataKey.OpenSubKey(_fileSystem.Path.Combine(userEntry, "Components"), true);
            if (userDataComponentsKey == null) return;
            _logWrapper.Trace(
                $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}\\{userEntry}\\Components\\");


            using var componentKey = userDataComponentsKey.OpenSubKey(installerEntry);
            if (componentKey != null) userDataComponentsKey.DeleteSubKeyTree(installerEntry);

            var packageKeys = userDataComponentsKey.GetSubKeyNames();
            foreach (var packageKeyName in packageKeys)
            {
                using var packageKey = userDataComponentsKey.OpenSubKey(packageKeyName, true);
                // Only non-empty string values count; a value of another kind or an empty string
                // leaves the component untouched.
                var value = packageKey?.GetValue(installerEntry) as string;
                if (string.IsNullOrEmpty(value))
                    continue;

                _logWrapper.Trace(
                    $"Cleaning {CONST_REGPATH_PACKAGEKEYROOT}\\" + userEntry + "\\Components\\" + packageKeyName);

                packageKey.DeleteValue(installerEntry);
                if (packageKey.ValueCount == 0)
                    userDataComponentsKey.DeleteSubKeyTree(packageKeyName);
            }
        }

        /// <summary>
        /// Reads DisplayName, Publisher and UninstallString from an uninstall-style key. It returns
        /// a default InstallerInformation unless the display name starts with the lowercase product
        /// prefix (case-sensitive) and the lowercased publisher starts with one of two accepted
        /// prefixes.
        /// </summary>
        protected InstallerInformation GetInstallerInformation(RegistryKey subKey, string installItem)
        {
            var installerInfo = new InstallerInformation();

            // The empty default together with the as-string cast turns a missing or non-string
            // value into empty or null, and IsNullOrWhiteSpace rejects both.
            var displayName = subKey.GetValue("DisplayName", string.Empty) as string;
            if (string.IsNullOrWhiteSpace(displayName) ||
                !displayName.StartsWith("empower", StringComparison.Ordinal))
                return installerInfo;

            var publisherName = subKey.GetValue("Publisher", string.Empty) as string;
            if (string.IsNullOrWhiteSpace(publisherName) ||
                (!publisherName.ToLower().StartsWith("empower", StringComparison.Ordinal) &&
                 !publisherName.ToLower().StartsWith("cydadex", StringComparison.Ordinal)))
                return installerInfo;

            _logWrapper.Trace($"processing uninstall information {displayName} ({installItem}) ...");

            var uninstallString = subKey.GetValue("UninstallString", string.Empty) as string;
            // A blank UninstallString is only traced; the entry is still accepted and ends up as
            // EXE.
            if (string.IsNullOrWhiteSpace(uninstallString))
                _logWrapper.Trace("Uninstall information found, but \"UninstallString\" is empty!");


            // Lowercasing makes the prefix test case-insensitive, e.g. "MsiExec.exe /X{1234}"
            // gives Msi, while a null or blank string gives Exe.
            var installerType = (uninstallString != null &&
                                 uninstallString.ToLower().StartsWith("msiexec", StringComparison.Ordinal)
                ? InstallerType.Msi
                : InstallerType.Exe);

            return new InstallerInformation
            {
                DisplayName = displayName,
                InstallerType = installerType,
                PublisherName = publisherName,
                UninstallString = uninstallString,
                IsEmpowerInstaller = true
            };
        }

        /// <summary>
        /// Builds an EXE product whose GUID is the subkey name without braces, e.g. {1234} becomes
        /// 1234, and whose RegPath is the Uninstall location joined with the subkey name.
        /// PackagePath is set to the folder that holds BundleCachePath, and QuietUninstallCommand
        /// is copied only when it is present.
        /// </summary>
        private ProductExe GetExeInstaller(InstallerInformation installerInformation, string uninstallKeyLocation,
            string installItem, RegistryKey subKey)
        {
            _logWrapper.Trace("Uninstall information found! Type not MSI.");
            var productGuidString = installItem.Replace("{", string.Empty).Replace("}", string.Empty);
            var product = new ProductExe(_fileSystem.Path.Combine(uninstallKeyLocation, installItem),
                installerInformation.DisplayName, productGuidString);

            var bundleCachePath = subKey.GetValue("BundleCachePath") as string;
            if (!string.IsNullOrEmpty(bundleCachePath))
                product.PackagePath = _fileSystem.Path.GetDirectoryName(bundleCachePath);
            var quietUninstallCommand = subKey.GetValue("QuietUninstallString") as string;
            if (!string.IsNullOrEmpty(quietUninstallCommand))
                product.QuietUninstallCommand = quietUninstallCommand;
            return product;
        }

        /// <summary>
        /// Takes the GUID from the UninstallString, from the text after the first '{' up to the
        /// next '}', e.g. MsiExec.exe /X{1234} splits into [MsiExec.exe /X, 1234}] and yields 1234.
        /// </summary>
        private ProductMsi GetMsiInstaller(InstallerInformation installerInformation, string uninstallKeyLocation,
            string installItem, RegistryKey subKey)
        {
            _logWrapper.Trace("Uninstall information found! Type MSI");

            var productGuidString = installerInformation.UninstallString.Split(new[] { "{" },
                    StringSplitOptions.RemoveEmptyEntries)[1]
                .Split(new[] { "}" }, StringSplitOptions.RemoveEmptyEntries)[0];
            var product = new ProductMsi(_fileSystem.Path.Combine(uninstallKeyLocation, installItem),
                installerInformation.DisplayName, productGuidString);

            // Fills PackageFiles and RegMsiInstallerEntry from Installer UserData; this must
            // happen before the InstallSource fallback below, which checks PackageFiles.
            AttachInstallerInformationFromRegistry(product);

            // Used only when UserData gave no package: an InstallSource inside a per-user Package
            // Cache folder, matched case-insensitively, is added as a package path to delete.
            if (product.PackageFiles.Count == 0)
            {
                var installSource = subKey.GetValue("InstallSource") as string;
                if (!string.IsNullOrEmpty(installSource) &&
                    installSource.ToLower().Contains("AppData\\Local\\Package Cache".ToLower()))
                    product.PackageFiles.Add(installSource);
            }

            return product;
        }

        /// <summary>
        /// Searches each per-user Products key under UserData for this product; if the UserData key
        /// is missing, the product stays unchanged.
        /// </summary>
        private void AttachInstallerInformationFromRegistry(ProductMsi installation)
        {
            using var localMachineBaseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using var installerUserDataKey = localMachineBaseKey.OpenSubKey(CONST_REGPATH_PACKAGEKEYROOT);
            if (installerUserDataKey == null) return;

            var installerUserDataSubKeyNames = installerUserDataKey.GetSubKeyNames();
            foreach (var userEntry in installerUserDataSubKeyNames)
            {
                using var packageKey = installerUserDataKey.OpenSubKey(_fileSystem.Path.Combine(userEntry, "Products"));
                if (packageKey == null) continue;

                GetInstallerInformationAndAttach(installation, packageKey);
            }
        }

        /// <summary>
        /// Finds the first product subkey whose InstallProperties UninstallString contains the
        /// GUID, adds its LocalPackage to PackageFiles, records the subkey name as
        /// RegMsiInstallerEntry, and stops. Because this runs once per user entry, several users
        /// can each add a package; a differing key name triggers a warning and the last one wins.
        /// </summary>
        private void GetInstallerInformationAndAttach(ProductMsi installation, RegistryKey packageKey)
        {
            var packageKeyNames = packageKey.GetSubKeyNames();
            foreach (var packageKeyName in packageKeyNames)
            {
                using var packageEntrykey =
                    packageKey.OpenSubKey(_fileSystem.Path.Combine(packageKeyName, "InstallProperties"));

                if (packageEntrykey == null) continue;

                var userDataUninstallPath =
                    packageEntrykey.GetValue("UninstallString", string.Empty) as string;

                // Contains is case-sensitive, so the GUID must appear with the same letter case it
                // had in the uninstall entry.
                if (string.IsNullOrWhiteSpace(userDataUninstallPath) ||
                    !userDataUninstallPath.Contains(installation.ProductGuid))
                    continue;

                var packageFileKey = packageEntrykey.GetValue("LocalPackage", string.Empty) as string;

                installation.PackageFiles.Add(packageFileKey);

                if (!string.IsNullOrEmpty(installation.RegMsiInstallerEntry) &&
                    installation.RegMsiInstallerEntry != packageKeyName)
                    _logWrapper.Warn("Multiple Users have the same package with different keys!");

                installation.RegMsiInstallerEntry = packageKeyName;
                break;
            }
        }
    }
}
