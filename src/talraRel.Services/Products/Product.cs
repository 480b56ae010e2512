/*
 * Base data shared by every product kind: registry path, display name and product GUID, set once
 * by the constructor and readable only inside the assembly.
 */
namespace talraRel.Services.Products
{
    public abstract class Product
    {
        protected Product(string regPath, string displayName, string productGuid)
        {
            RegPath = regPath;
            DisplayName = displayName;
            ProductGuid = productGuid;
        }

        internal string RegPath { get; }
        internal string DisplayName { get; }
        internal string ProductGuid { get; }
    }
}
