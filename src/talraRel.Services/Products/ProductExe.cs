/*
 * A product installed by an executable. It adds a quiet uninstall command and a package path that
 * assembly code sets after construction.
 */
namespace talraRel.Services.Products
{
    public class ProductExe : Product
    {
        internal ProductExe(string regPath, string displayName, string productGuid) : base(regPath, displayName, productGuid)
        {
        }

        internal string QuietUninstallCommand { get; set; }

        internal string PackagePath { get; set; }
    }
}
