/*
 * Removes a product's traces from the Windows registry: Office add-in registrations, COM classes
 * and CLSIDs, type libraries, Record entries and the product's own SOFTWARE subtree. It can also
 * list local user profiles. Most public removals run twice, once on the 64-bit and once on the
 * 32-bit registry view, against the machine hive or a user's hive under HKEY_USERS. Four abstract
 * members supplied by a subclass decide which keys belong to the product: the product subkey name,
 * a child-key predicate, a class identifier filter and a codebase test. Deletion walks read before
 * they delete: a child key is opened, inspected and closed, and only then removed through its
 * writable parent.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using talraRel.Services.Products;
using talraRel.Services.User;
using Microsoft.Win32;
using mio.Common.Core.Logging;

namespace talraRel.Services.RegistryAccess
{
    //"Registry" is implemented as abstract class, because use cases differ between the sub classes.
    //Both use some methods from "RegistryServiceBase".
    public abstract class RegistryServiceBase : IRegistryService
    {
        /// <summary>
        /// Used only to check for ntuser.dat in profile folders, through System.IO.Abstractions so
        /// the check can be replaced.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private const string SOFTWARE_KEY = "SOFTWARE";
        private const string CLASSES_KEY = @"SOFTWARE\Classes";
        /// <summary>
        /// Add-in paths join this base with one of the application keys below, e.g.
        /// SOFTWARE\Microsoft\Office\Word\Addins.
        /// </summary>
        private const string OFFICE_BASE_KEY = @"SOFTWARE\Microsoft\Office";
        private const string OUTLOOK_ADDINS_KEY = @"Outlook\Addins";
        private const string WORD_ADDINS_KEY = @"Word\Addins";
        private const string EXCEL_ADDINS_KEY = @"Excel\Addins";
        private const string POWERPOINT_ADDINS_KEY = @"PowerPoint\Addins";

        protected RegistryServiceBase(IFileSystem fileSystem, ILogWrapper logWrapper)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }


        /// <summary>
        /// HKLM add-in keys are cleaned in both views so that 64-bit and 32-bit Office
        /// registrations are both covered. Each call does nothing for an application whose Addins
        /// key is absent.
        /// </summary>
        public void RemoveComAddinRegistrationsPerMachine()
        {
            string pptAddInKeyName = $@"{OFFICE_BASE_KEY}\{POWERPOINT_ADDINS_KEY}";
            string excelAddInKeyName = $@"{OFFICE_BASE_KEY}\{EXCEL_ADDINS_KEY}";
            string wordAddInKeyName = $@"{OFFICE_BASE_KEY}\{WORD_ADDINS_KEY}";
            string outlookAddInKeyName = $@"{OFFICE_BASE_KEY}\{OUTLOOK_ADDINS_KEY}";

            //Delete for Office 64-bit
            _logWrapper.Trace("Try to delete 64-bit Addin integrations...");
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                RemoveAddinKeys(localMachineKey, pptAddInKeyName);
                RemoveAddinKeys(localMachineKey, excelAddInKeyName);
                RemoveAddinKeys(localMachineKey, wordAddInKeyName);
                RemoveAddinKeys(localMachineKey, outlookAddInKeyName);
            }

            //Also delete for Office 32-bit
            _logWrapper.Trace("Try to delete 32-bit Addin integrations...");
            // On 64-bit Windows, the Registry32 view redirects SOFTWARE to its Wow6432Node
            // counterpart, where 32-bit Office keeps its add-in keys.
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                RemoveAddinKeys(localMachineKey, pptAddInKeyName);
                RemoveAddinKeys(localMachineKey, excelAddInKeyName);
                RemoveAddinKeys(localMachineKey, wordAddInKeyName);
                RemoveAddinKeys(localMachineKey, outlookAddInKeyName);
            }
        }

        /// <summary>
        /// userRootKeyName is a subkey of HKEY_USERS, such as a loaded user's SID. Only the 64-bit
        /// view is opened, and each add-in key is resolved relative to that user root.
        /// </summary>
        public void RemoveComAddinRegistrationsPerUser(string userRootKeyName)
        {
            //Inside the users hive.
            //remove PowerPoint add-ins
            _logWrapper.Trace("Deleting PowerPoint Addin integrations of user hive...");
            using (var usersHiveKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var userRootKey = usersHiveKey.OpenSubKey(userRootKeyName))
            {
                string pptAddInKeyName = $@"{OFFICE_BASE_KEY}\{POWERPOINT_ADDINS_KEY}";
                RemoveAddinKeys(userRootKey, pptAddInKeyName);

                //remove Excel add-ins
                _logWrapper.Trace("Deleting Excel Addin integrations of user hive...");
                string excelAddInKeyName = $@"{OFFICE_BASE_KEY}\{EXCEL_ADDINS_KEY}";
                RemoveAddinKeys(userRootKey, excelAddInKeyName);

                //remove Word add-ins
                _logWrapper.Trace("Deleting Word Addin integrations of user hive...");
                string wordAddInKeyName = $@"{OFFICE_BASE_KEY}\{WORD_ADDINS_KEY}";
                RemoveAddinKeys(userRootKey, wordAddInKeyName);

                //remove Outlook add-ins
                _logWrapper.Trace("Deleting Outlook Addin integrations of user hive...");
                string outlookAddInKeyName = $@"{OFFICE_BASE_KEY}\{OUTLOOK_ADDINS_KEY}";
                RemoveAddinKeys(userRootKey, outlookAddInKeyName);
            }
        }

        /// <summary>
        /// Classes is opened writable because both the COM class removal and the TypeLib sweep
        /// delete beneath it. In each view, CLSID and ProgID removal runs before the TypeLib sweep.
        /// </summary>
        public void RemoveComClassesPerMachine()
        {
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
            using (var classesKey = localMachineKey.OpenSubKey(CLASSES_KEY, true))
            {
                RemoveComClasses(classesKey);
                CleanupTypeLibEntries(classesKey);
            }
            using(var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var classesKey = localMachineKey.OpenSubKey(CLASSES_KEY, true))
            {
                RemoveComClasses(classesKey);
                CleanupTypeLibEntries(classesKey);
            }
        }

        /// <summary>
        /// userClassesKey is a path below HKEY_USERS that names a user's classes root. The same
        /// two-step cleanup as the machine variant runs in both views.
        /// </summary>
        public void RemoveComClassesPerUser(string userClassesKey)
        {
            using (var usersHiveKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var classesKey = usersHiveKey.OpenSubKey(userClassesKey, true))
            {
                RemoveComClasses(classesKey);
                CleanupTypeLibEntries(classesKey);
            }
            using (var usersHiveKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry32))
            using (var classesKey = usersHiveKey.OpenSubKey(userClassesKey, true))
            {
                RemoveComClasses(classesKey);
                CleanupTypeLibEntries(classesKey);
            }
        }

        /// <summary>
        /// classesKeyName defaults to SOFTWARE\Classes, so the machine hive needs only the hive
        /// argument. A caller working on HKEY_USERS passes the user's classes path instead.
        /// </summary>
        public void RemoveRecordEntries(RegistryHive registryHive, string classesKeyName = CLASSES_KEY)
        {
            using (var registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
            using (var classesKey = registry.OpenSubKey(classesKeyName, true))
            {
                RemoveRecordEntriesInKey(classesKey);
            }

            using (var registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            using (var classesKey = registry.OpenSubKey(classesKeyName, true))
            {
                RemoveRecordEntriesInKey(classesKey);
            }
        }

        /// <summary>
        /// Compared by reference: only the Registry.LocalMachine object itself is routed to the
        /// two-view machine cleanup. Any other key, such as a user's root, is cleaned once through
        /// its own view.
        /// </summary>
        public void DeleteProductRegistryEntries(RegistryKey registryHive)
        {
            if (registryHive == Registry.LocalMachine)
            {
                DeleteProductRegistryEntriesPerMachine();
            }
            else
            {
                DeleteProductRegistrySubTree(registryHive);
            }
        }

        /// <summary>
        /// Machine-wide product data is removed from both views, because 32-bit installs write
        /// under the redirected SOFTWARE node.
        /// </summary>
        private void DeleteProductRegistryEntriesPerMachine()
        {
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                DeleteProductRegistrySubTree(localMachineKey);
            }

            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DeleteProductRegistrySubTree(localMachineKey);
            }
        }

        /// <summary>
        /// Example: SOFTWARE\&lt;product&gt; has children A, which SubkeyShouldBeDeleted accepts,
        /// and B, which it rejects. A is removed, B is kept, allDeleted becomes false and the
        /// product key stays. When every child is accepted, or the product key does not exist, the
        /// product subtree deletion runs and ignores a missing key.
        /// </summary>
        private void DeleteProductRegistrySubTree(RegistryKey baseKey)
        {
            var allDeleted = true;

            //"SOFTWARE"
            using (var softwareKey = baseKey.OpenSubKey(SOFTWARE_KEY, true))
            {
                // Without a SOFTWARE key there is nothing to clean in this view.
                if (softwareKey == null) return;
                
                using (var productKey = softwareKey.OpenSubKey(ProductRegistrySubkeyName, true))
                {
                    if (productKey != null)
                    {
                        allDeleted = DeleteSubTreeKeys(productKey);
                    }
                }

                if (!allDeleted) return;
                // throwOnMissingSubKey is false, so this call also succeeds when the product key
                // never existed.
                softwareKey.DeleteSubKeyTree(ProductRegistrySubkeyName, false);
            }
        }

        /// <summary>
        /// Returns true only when every child was accepted and deleted. A null key counts as not
        /// all deleted, which keeps the parent.
        /// </summary>
        private bool DeleteSubTreeKeys(RegistryKey productRegistrySubKeyTree)
        {
            var allDeleted = true;

            //check if there is any other product
            if (productRegistrySubKeyTree == null) return false;
            
            // GetSubKeyNames returns an array snapshot, so deleting children inside the loop does
            // not disturb the iteration.
            foreach (var subKeyName in productRegistrySubKeyTree.GetSubKeyNames())
            {
                if (SubkeyShouldBeDeleted(subKeyName))
                {
                    productRegistrySubKeyTree.DeleteSubKeyTree(subKeyName, false);
                }
                else
                {
                    allDeleted = false;
                }
            }

            return allDeleted;
        }
        
        /// <summary>
        /// Matching lowercases the name and then tests prefixes ordinally, so 'ZEmpower.Word'
        /// becomes 'zempower.word' and matches. A matched add-in is removed with its whole subtree.
        /// </summary>
        private void RemoveAddinKeys(RegistryKey rootKey, string addinsKeyName)
        {
            //in the registry hive we have the keynames of the add-ins to be deleted
            using (var addinsKey = rootKey.OpenSubKey(addinsKeyName, true))
            {
                // An application whose Addins key does not exist in this hive and view is skipped.
                if (addinsKey == null) return;
                foreach (var subKeyName in addinsKey.GetSubKeyNames())
                {
                    //check if this is an empower add-in via the keyname

                    if (subKeyName.ToLower().StartsWith("empower", StringComparison.Ordinal) ||
                        subKeyName.ToLower().StartsWith("zempower", StringComparison.Ordinal) ||
                        subKeyName.ToLower().StartsWith("visualdesigner.empower.automation", StringComparison.Ordinal))
                    {
                        _logWrapper.Trace("Deleting Addin integration of " + subKeyName);
                        addinsKey.DeleteSubKeyTree(subKeyName);
                    }
                }
            }
        } //of method RemoveAddinKeys()

        /// <summary>
        /// Any exception here is logged and swallowed, so the caller goes on with the next view.
        /// </summary>
        private void CleanupTypeLibEntries(RegistryKey classesKey)
        {
            try
            {
                _logWrapper.Trace("Cleanup TypeLib entries");
                // TypeLib is opened read-only. Deletions happen through each entry key, which is
                // opened writable one level down.
                using (RegistryKey typeLibKey = classesKey.OpenSubKey("TypeLib"))
                {
                    if (typeLibKey == null) return;
                    //go through all typelib entries - BUT: operation can be very time consuming!!
                    foreach(string typeLibEntryName in typeLibKey.GetSubKeyNames())
                    {
                        CheckAndCleanupTypeLibEntry(typeLibKey, typeLibEntryName);
                    }
                }//of "using typeLibKey"
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex);
            }
        }//of method CleanUpTypeLibEntries

        /// <summary>
        /// Each TypeLib entry, keyed by library ID, gets its own try. A key denied by permissions
        /// is traced and skipped, and the remaining entries are still processed.
        /// </summary>
        private void CheckAndCleanupTypeLibEntry(RegistryKey typeLibKey, string typeLibEntryName)
        {
            try
            {
                _logWrapper.Trace("Opening sub key " + typeLibKey.Name + @"\" + typeLibEntryName);
                using (RegistryKey typeLibEntryKey = typeLibKey.OpenSubKey(typeLibEntryName, true))
                {
                    if (typeLibEntryKey == null) return;
                    foreach (string entryName in typeLibEntryKey.GetSubKeyNames())
                    {
                        CheckAndCleanupTypeLibEntrySubKeys(typeLibEntryKey, entryName);
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                //no need to resolve security issue - we can safely ignore them - the user should
                //not recognize it and we just want to clean up all empower keys as far as possible...
                _logWrapper.Trace("The key could not be opened presumably due to permission settings.");
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex);
            }
        }//of method "CheckAndCleanupTypeLibEntry()"

        /// <summary>
        /// Deletes the child entryName when its PrimaryInteropAssemblyCodeBase is a string that
        /// IsEmpowerCodeBase accepts. A missing child key or value leaves the child untouched.
        /// </summary>
        private void CheckAndCleanupTypeLibEntrySubKeys(RegistryKey typeLibEntryKey, string entryName)
        {
            try
            {
                _logWrapper.Trace("Opening sub key " + typeLibEntryKey.Name + @"\" + entryName);
                using (RegistryKey entryKey = typeLibEntryKey.OpenSubKey(entryName))
                {
                    var codeBase = entryKey?.GetValue("PrimaryInteropAssemblyCodeBase") as string;
                    if (codeBase == null)
                    {
                        return;
                    }
                    if (!IsEmpowerCodeBase(codeBase))
                    {
                        return;
                    }
                }
                // The read handle on entryKey is already disposed at this point, before its tree
                // is deleted through the writable parent.
                _logWrapper.Trace("Trying to delete TypeLib entry '" + entryName + "' in '" + typeLibEntryKey.Name + "'");
                typeLibEntryKey.DeleteSubKeyTree(entryName);
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex);
            }
        }//of method "CheckAndCleanupTypeLibEntrySubKeys()"

        /// <summary>
        /// Two passes share one filter. First, CLSID entries are judged by their registered values.
        /// Then the top-level keys directly under Classes, such as ProgIDs, are judged by name
        /// alone.
        /// </summary>
        private void RemoveComClasses(RegistryKey classesKey)
        {
            var filter = GetClassIdentifierFilter();

            RemoveClassIdentifiers(classesKey, "CLSID", filter);

            foreach(var subKeyName in classesKey.GetSubKeyNames())
            {
                if (filter(subKeyName))
                {
                    classesKey.DeleteSubKeyTree(subKeyName, false);
                }
            }
        }

        private void RemoveClassIdentifiers(RegistryKey classesKey, string classIdentifiersKeyName, Func<string, bool> filter)
        {
            using (var classIdentifiersKey = classesKey.OpenSubKey(classIdentifiersKeyName, true))
            {
                if (classIdentifiersKey == null) return;

                foreach (var classIdentifierKeyName in classIdentifiersKey.GetSubKeyNames())
                {
                    if (ClassIdentifierShouldBeDeleted(classIdentifiersKey, classIdentifierKeyName, filter))
                    {
                        _logWrapper.Trace($"Deleting class identifier '{classIdentifierKeyName}'.");
                        classIdentifiersKey.DeleteSubKeyTree(classIdentifierKeyName, false);
                    }
                }
            }
        }

        /// <summary>
        /// Checks stop at the first hit, in this order: the CLSID's default value (its class name),
        /// InprocServer32, then LocalServer32. A subkey for which OpenSubKey returns null is kept.
        /// </summary>
        private bool ClassIdentifierShouldBeDeleted(RegistryKey classIdentifierKey, string classIdentifierKeyName, Func<string, bool> defaultValueFilter)
        {
            using (var classIdentifierSubKey = classIdentifierKey.OpenSubKey(classIdentifierKeyName, false))
            {
                if (classIdentifierSubKey == null) return false;

                var defaultValue = classIdentifierSubKey.GetValue("") as string;

                if (!string.IsNullOrWhiteSpace(defaultValue) && defaultValueFilter(defaultValue))
                {
                    return true;
                }

                return
                    CheckIfInprocServerShouldBeDeleted(classIdentifierSubKey, defaultValueFilter) ||
                    CheckIfLocalServerShouldBeDeleted(classIdentifierSubKey, defaultValueFilter);
            }
        }

        /// <summary>
        /// Only the LocalServer32 default value, the server command line, is filtered.
        /// Out-of-process servers get no codebase check.
        /// </summary>
        private bool CheckIfLocalServerShouldBeDeleted(RegistryKey classIdentifierSubKey, Func<string, bool> defaultValueFilter)
        {
            using (var localServerKey = classIdentifierSubKey.OpenSubKey("LocalServer32"))
            {
                if (localServerKey != null)
                {
                    var defaultValue = localServerKey.GetValue("") as string;

                    if (!string.IsNullOrWhiteSpace(defaultValue) && defaultValueFilter(defaultValue))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The default value is filtered first. If it does not match, the CodeBase value written by
        /// .NET COM registration decides, and it is passed as null when absent.
        /// </summary>
        private bool CheckIfInprocServerShouldBeDeleted(RegistryKey classIdentifierSubKey, Func<string, bool> defaultValueFilter)
        {
            using (var inprocServerKey = classIdentifierSubKey.OpenSubKey("InprocServer32"))
            {
                if (inprocServerKey == null) return false;

                var defaultValue = inprocServerKey.GetValue("") as string;

                if (!string.IsNullOrWhiteSpace(defaultValue) && defaultValueFilter(defaultValue))
                {
                    return true;
                }

                var codeBase = inprocServerKey.GetValue("CodeBase") as string;

                return IsEmpowerCodeBase(codeBase);
            }
        }
        

        /// <summary>
        /// createUser turns a profile folder path into a user. A profile is left out when its
        /// folder lacks ntuser.dat, reading it fails, or createUser returns null. An empty list
        /// comes back when ProfileList cannot be opened.
        /// </summary>
        public IEnumerable<IUser> GetAllUsersOfLocalSystem(Func<string, IUser> createUser)
        {
            var allUsers = new List<IUser>();
            
            using (var profileListKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", false))
            {
                if (profileListKey == null)
                {
                    _logWrapper.Warn("Could not get users of the local system.");
                    return allUsers;
                }
                
                _logWrapper.Trace(@"Getting profiles from SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                // Subkey names are SIDs. Names shorter than 10 characters are skipped, e.g.
                // 'S-1-5-18' with 8 characters, which drops the short system-account entries.
                foreach (var subkey in profileListKey.GetSubKeyNames())
                {
                    //skip the initial stuff that do not represent profiles
                    if (subkey.Length < 10) continue;
                    
                     _logWrapper.Trace("Found profile " + subkey);
                    
                    using (var profileKey = profileListKey.OpenSubKey(subkey, false))
                    {
                        var user = CreateUserFromProfileKey(profileKey, createUser);
                        if (user != null)
                        {
                            allUsers.Add(user);
                        }
                    }
                }
            }

            return allUsers;
        }

        /// <summary>
        /// Returns null instead of throwing. A missing ntuser.dat is logged and skipped, and any
        /// exception is logged as a warning, e.g. from a ProfileImagePath value that is not a
        /// string and fails the cast.
        /// </summary>
        private IUser CreateUserFromProfileKey(RegistryKey profileKey, Func<string, IUser> createUser)
        {
            IUser user = null;
            try
            {
                var profilePath = (string)profileKey.GetValue("ProfileImagePath");
                if (_fileSystem.File.Exists(_fileSystem.Path.Combine(profilePath, "ntuser.dat")))
                {
                    user = createUser(profilePath);
                }
                else
                {
                    _logWrapper.Warn(@"ntuser.dat not found in " + profilePath + " - skipping this profile!");
                }
            }
            catch (Exception e)
            {
                _logWrapper.Warn(e);
            }

            return user;
        }

        #region Private methods

        /// <summary>
        /// Each Record child is opened read-only, judged and closed, and only then deleted through
        /// the writable Record key. Children that OpenSubKey returns null for are skipped.
        /// </summary>
        private void RemoveRecordEntriesInKey(RegistryKey classesKey)
        {
            using (var recordKey = classesKey.OpenSubKey("Record", true))
            {
                if (recordKey == null) return;
                
                foreach (string defaultKey in recordKey.GetSubKeyNames())
                {
                    bool delete;
                    
                    using (var configurationKey = recordKey.OpenSubKey(defaultKey, false))
                    {
                        if (configurationKey == null)
                        {
                            continue;
                        }

                        delete = CheckRecordDeletion(configurationKey);
                    }
                    
                    if (delete)
                    {
                        _logWrapper.Trace("Deleting record entry '" + defaultKey + "'.");
                        recordKey.DeleteSubKeyTree(defaultKey, false);
                    }
                } //of for loop
            }
        }

        /// <summary>
        /// Returns true as soon as any child of the record has a CodeBase accepted by
        /// IsEmpowerRecord. Children without a string CodeBase are ignored.
        /// </summary>
        private bool CheckRecordDeletion(RegistryKey recordSubKey)
        {
            foreach (var configurationKeyname in recordSubKey.GetSubKeyNames())
            {
                using (var recordAddin = recordSubKey.OpenSubKey(configurationKeyname, false))
                {
                    if (recordAddin == null) continue;

                    var codeBase = recordAddin.GetValue("CodeBase") as string;
                    if (codeBase == null) continue;

                    if (IsEmpowerRecord(codeBase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An ordinal, case-sensitive substring test. For example, 'C:\Program
        /// Files\empower\netfx\a.dll' matches on its netfx segment.
        /// </summary>
        private bool IsEmpowerRecord(string codeBase)
        {
            return codeBase.Contains(@"empower\sync")
                || codeBase.Contains(@"empower\netfx")
                || codeBase.Contains(@"empower\net");
        }

        #endregion

        #region overridden Methods

        /// <summary>
        /// Name of the product's key under SOFTWARE. The key is removed with its whole subtree once
        /// every child passes SubkeyShouldBeDeleted.
        /// </summary>
        protected abstract string ProductRegistrySubkeyName { get; }

        /// <summary>
        /// Decides for each child of the product key whether it is deleted. Any rejected child
        /// keeps the product key in place.
        /// </summary>
        protected abstract bool SubkeyShouldBeDeleted(string subKeyName);

        /// <summary>
        /// A predicate applied to CLSID default values and server paths, and also to the names of
        /// keys directly under Classes.
        /// </summary>
        protected abstract Func<string, bool> GetClassIdentifierFilter();

        /// <summary>
        /// Receives InprocServer32 CodeBase values, which may be null, and TypeLib
        /// PrimaryInteropAssemblyCodeBase values, which are never null when passed here.
        /// </summary>
        protected abstract bool IsEmpowerCodeBase(string codeBase);
        #endregion
    }
}
