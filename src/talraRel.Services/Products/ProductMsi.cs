/*
 * A product installed through Windows Installer. It adds an installer registry entry and a package
 * file list that starts empty; callers fill the list because the property has no setter.
 */
using System.Collections.Generic;

namespace talraRel.Services.Products
{
    public class ProductMsi : Product
    {
        internal ProductMsi(string regPath, string displayName, string productGuid) : base(regPath, displayName, productGuid)
        {
            PackageFiles = new List<string>();
        }

        internal string RegMsiInstallerEntry { get; set; }

        internal List<string> PackageFiles { get; }
    }
}
