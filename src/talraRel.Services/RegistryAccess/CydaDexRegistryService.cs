/*
 * Supplies the CydaDex-specific matching rules to the shared RegistryServiceBase: the product
 * subkey name "CydaDex", which child subkeys to delete, which COM code bases count as the
 * product's, and which class identifiers to select.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using talraRel.Services.User;
using mio.Common.Core.Logging;
using Microsoft.Win32;

namespace talraRel.Services.RegistryAccess
{
    public class CydaDexRegistryService : RegistryServiceBase
    {
        public CydaDexRegistryService(IFileSystem fileSystem, ILogWrapper logWrapper) : base(fileSystem, logWrapper)
        {
        }

        protected override string ProductRegistrySubkeyName => "CydaDex";

        protected override bool SubkeyShouldBeDeleted(string subKeyName)
        {
            // Ordinal, case-sensitive prefix test: "empowerTools" is deleted, while "Empower" and
            // "myempower" are kept.
            return subKeyName.StartsWith("empower", StringComparison.Ordinal);
        }

        protected override bool IsEmpowerCodeBase(string codeBase)
        {
            return !string.IsNullOrWhiteSpace(codeBase)
                   && (codeBase.Contains("CydaDex/empower") || codeBase.Contains("CydaDex GmbH/empower"));
        }

        protected override Func<string, bool> GetClassIdentifierFilter()
        {
            // All tests are ordinal and case-sensitive: "Foo.empower.Bar", "empower", "empower_x"
            // and "a_empower_b" match, "Empower.Foo" does not.
            return s =>
                s.Contains(".empower.")
                || s.EndsWith(".empower", StringComparison.Ordinal)
                || s.Equals("empower")
                || s.StartsWith("empower.", StringComparison.Ordinal)
                || s.StartsWith("empower_", StringComparison.Ordinal)
                || s.Contains("_empower_");
        }
    }
}
