/*
 * Supplies the matching rules for empower 9.6 and later to the shared RegistryServiceBase. It
 * keeps the "empower" subkey and deletion set of the 8-to-9.5 service, but recognises code bases
 * by backslash install paths and class identifiers by "Reach" variants.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using mio.Common.Core.Logging;

namespace talraRel.Services.RegistryAccess
{
    public class Empower96RegistryService : RegistryServiceBase
    {
        public Empower96RegistryService(IFileSystem fileSystem, ILogWrapper logWrapper) : base(fileSystem, logWrapper)
        {
        }

        protected override string ProductRegistrySubkeyName => "empower";

        protected override bool SubkeyShouldBeDeleted(string subKeyName)
        {
            return new[] { "slides", "charts", "core", "sync", "docs", "sheets", "charts" }.Any(name => subKeyName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        protected override bool IsEmpowerCodeBase(string codeBase)
        {
            // Verbatim strings keep single backslashes, so
            // "C:\Users\a\AppData\Local\Programs\empower\x.dll" matches, while forward-slash forms
            // match only if they contain "empower.Reach".
            return !string.IsNullOrWhiteSpace(codeBase)
                   && (codeBase.Contains(@"empower.Reach")
                       || codeBase.Contains(@"AppData\Local\Programs\empower\")
                       || codeBase.Contains(@"Program Files (x86)\empower\"));
        }

        protected override Func<string, bool> GetClassIdentifierFilter()
        {
            // Adds "empower.Reach" anywhere and the "empowerReach" prefix, and drops the
            // "_empower_" test, so "a_empower_b" does not match here.
            return s =>
                s.Contains(".empower.")
                || s.Contains("empower.Reach")
                || s.EndsWith(".empower", StringComparison.Ordinal)
                || s.Equals("empower")
                || s.StartsWith("empower.", StringComparison.Ordinal)
                || s.StartsWith("empowerReach", StringComparison.Ordinal)
                || s.StartsWith("empower_", StringComparison.Ordinal);
        }
    }
}
