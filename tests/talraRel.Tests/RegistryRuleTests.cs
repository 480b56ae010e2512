/*
 * Checks the registry rules of the strategies against keys seeded into the test store: when a
 * vendor key is deleted as a whole, which Office add-in and type library keys count as the
 * product's, and which ProfileList entries count as profiles.
 */
using talraRel.Services.RemovalStrategies;
using Xunit;
using static Microsoft.Win32.Registry;
using static talraRel.Tests.TestMachine;

namespace talraRel.Tests
{
    public class RegistryRuleTests
    {
        public RegistryRuleTests() => Reset();

        [Fact]
        public void AProductKeyGoesOnlyWhenEachOfItsSubkeysIsAProductSubkey()
        {
            SetValues(LocalMachine, @"SOFTWARE\empower\slides");
            SetValues(LocalMachine, @"SOFTWARE\empower\Sync");
            SetValues(Users, @".DEFAULT\SOFTWARE\empower\charts");
            SetValues(Users, @".DEFAULT\SOFTWARE\empower\reports");
            SetValues(LocalMachine, @"SOFTWARE\CydaDex\empower");
            SetValues(LocalMachine, @"SOFTWARE\CydaDex\empower7");

            Cleanup<Empower8To95RemovalStrategy>();
            Cleanup<CydaDexRemovalStrategy>();

            // Under HKLM every subkey of each vendor key is a product subkey, so both vendor keys
            // go whole. Under .DEFAULT the reports subkey keeps its parent, and only charts is
            // removed.
            AssertGone(LocalMachine, @"SOFTWARE\empower", @"SOFTWARE\CydaDex");
            AssertGone(Users, @".DEFAULT\SOFTWARE\empower\charts");
            AssertKept(Users, @".DEFAULT\SOFTWARE\empower\reports");
        }

        [Fact]
        public void RemovesEmpowerOfficeAddinsAndTypeLibs()
        {
            const string office = @"SOFTWARE\Microsoft\Office\";
            SetValues(LocalMachine, office + @"Excel\Addins\zempower.sheets.addin");
            SetValues(LocalMachine, office + @"Word\Addins\visualdesigner.empower.automation.addin");
            SetValues(LocalMachine, office + @"Outlook\Addins\empower.mails.addin");
            SetValues(LocalMachine, office + @"Excel\Addins\other.addin");
            // Type libraries are matched by the path in PrimaryInteropAssemblyCodeBase, written as
            // a file URI. Only the 1.0 subkey is checked to be gone.
            SetValues(LocalMachine, @"SOFTWARE\Classes\TypeLib\{t1}\1.0", ("PrimaryInteropAssemblyCodeBase", "file:///C:/Program Files (x86)/empower/charts/charts.dll"));
            SetValues(LocalMachine, @"SOFTWARE\Classes\TypeLib\{t2}\1.0", ("PrimaryInteropAssemblyCodeBase", "file:///C:/Program Files/Other/other.dll"));

            Cleanup<Empower8To95RemovalStrategy>();

            AssertGone(LocalMachine, office + @"Excel\Addins\zempower.sheets.addin", office + @"Word\Addins\visualdesigner.empower.automation.addin",
                office + @"Outlook\Addins\empower.mails.addin", @"SOFTWARE\Classes\TypeLib\{t1}\1.0");
            AssertKept(LocalMachine, office + @"Excel\Addins\other.addin", @"SOFTWARE\Classes\TypeLib\{t2}\1.0");
        }

        [Fact]
        public void AProfileListSubkeyShorterThanTenCharactersIsNoProfile()
        {
            // The SID given here is eight characters long, under the ten the test name sets. So no
            // profile is logged, and the key under that hive is left.
            AddProfile("system", sid: "s-1-5-18");
            SetValues(Users, @"system\SOFTWARE\empower\slides");

            Cleanup<Empower96RemovalStrategy>();

            Assert.DoesNotContain("Found profile", Logged);
            AssertKept(Users, @"system\SOFTWARE\empower\slides");
        }
    }
}
