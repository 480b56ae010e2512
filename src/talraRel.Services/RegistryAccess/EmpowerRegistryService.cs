/*
 * Supplies the product-specific rules that RegistryServiceBase applies: the product subkey name,
 * which subkeys to delete, and which code bases and class identifiers belong to the product.
 */
using System;
using System.Linq;
using System.IO.Abstractions;

namespace talraRel.Services.RegistryAccess
{
    public class EmpowerRegistryService : RegistryServiceBase
    {
        public EmpowerRegistryService(IFileSystem fileSystem, mio.Common.Core.Logging.ILogWrapper logWrapper) : base(fileSystem, logWrapper) { }

        protected override string ProductRegistrySubkeyName => "empower";

        /// <summary>
        /// Exact match ignoring case: "Charts" qualifies, "charts2" does not.
        /// </summary>
        protected override bool SubkeyShouldBeDeleted(string subKeyName) => new[] { "slides", "charts", "core", "sync", "docs", "sheets", "charts" }.Any(name => subKeyName.Equals(name, StringComparison.OrdinalIgnoreCase));

        protected override bool IsEmpowerCodeBase(string codeBase) => !string.IsNullOrWhiteSpace(codeBase) && (codeBase.Contains("empower/charts") || codeBase.Contains("empower/slides") || codeBase.Contains("empower/docs") || codeBase.Contains("empower/mails") || codeBase.Contains("empower/sheets") || codeBase.Contains("empower/automation"));

        /// <summary>
        /// All tests are ordinal and case-sensitive: "a.empower.b", "x.empower", "empower_y" and
        /// "Zempower.z" match, while "Empower.x" and "myempower" do not.
        /// </summary>
        protected override Func<string, bool> GetClassIdentifierFilter() => s => s.Contains(".empower.") || s.EndsWith(".empower", StringComparison.Ordinal) || s.Equals("empower") || s.StartsWith("empower.", StringComparison.Ordinal) || s.StartsWith("Zempower.", StringComparison.Ordinal) || s.StartsWith("empower_", StringComparison.Ordinal) || s.Contains("_empower_");
    }
}
