/*
 * Supplies the matching rules for empower versions 8 to 9.5 to the shared RegistryServiceBase. The
 * product subkey is "empower" and a fixed set of child subkeys is deleted, while code bases and
 * class identifiers are recognised by substring and prefix tests.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using mio.Common.Core.Logging;

namespace talraRel.Services.RegistryAccess
{
    public class Empower8To95RegistryService : RegistryServiceBase
    {
        public Empower8To95RegistryService(IFileSystem fileSystem, ILogWrapper logWrapper) : base(fileSystem, logWrapper)
        {
        }

        protected override string ProductRegistrySubkeyName => "empower";

        protected override bool SubkeyShouldBeDeleted(string subKeyName)
        {
            // Exact, case-insensitive match against the fixed names: "Charts" is deleted,
            // "charts2" is kept.
            return new[] { "slides", "charts", "core", "sync", "docs", "sheets", "charts" }.Any(name => subKeyName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        protected override bool IsEmpowerCodeBase(string codeBase)
        {
            return !string.IsNullOrWhiteSpace(codeBase)
                   && (codeBase.Contains("empower/charts")
                       || codeBase.Contains("empower/slides")
                       || codeBase.Contains("empower/docs")
                       || codeBase.Contains("empower/mails")
                       || codeBase.Contains("empower/sheets")
                       || codeBase.Contains("empower/automation"));
        }

        protected override Func<string, bool> GetClassIdentifierFilter()
        {
            // Same ordinal rules as the CydaDex filter plus the "Zempower." prefix, so
            // "Zempower.Addin" matches here but not there.
            return s =>
                s.Contains(".empower.")
                || s.EndsWith(".empower", StringComparison.Ordinal)
                || s.Equals("empower")
                || s.StartsWith("empower.", StringComparison.Ordinal)
                || s.StartsWith("Zempower.", StringComparison.Ordinal)
                || s.StartsWith("empower_", StringComparison.Ordinal)
                || s.Contains("_empower_");
        }
    }
}
