/*
 * Tests how a strategy finds and runs product uninstallers and clears Windows Installer
 * registration, all inside the registry store and working folder that TestMachine resets before
 * each test. Each test seeds Uninstall, Dependencies or Installer UserData keys with both matching
 * and non-matching entries. It then runs the strategy resolved from the container and checks which
 * keys are gone or kept and which uninstaller command lines the fake scripts recorded.
 */
using System.IO;
using Microsoft.Win32;
using talraRel.Services.RemovalStrategies;
using Xunit;
using static Microsoft.Win32.Registry;
using static talraRel.Tests.RemovalJobTests;
using static talraRel.Tests.TestMachine;

namespace talraRel.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// One product code reused as the Uninstall subkey name, the MsiExec argument and the
        /// installer cache folder name, so the test can tie those three places together.
        /// </summary>
        private const string Guid = "9a6e0c11-0000-4000-8000-000000000001";
        private const string UserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\s-1-5-18";

        public InstallerTests() => Reset();

        /// <summary>
        /// Writes the four values an Uninstall entry is judged by. QuietUninstallString is stored
        /// as an empty string when none is given, rather than left out.
        /// </summary>
        private static void AddUninstallEntry(RegistryKey root, string path, string displayName, string publisher, string uninstallString,
            string quietUninstallString = null)
        {
            SetValues(root, path, ("DisplayName", displayName), ("Publisher", publisher),
                ("UninstallString", uninstallString), ("QuietUninstallString", quietUninstallString ?? ""));
        }

        [Fact]
        public void DetectsEmpowerEntriesAndRunsTheirUninstallers()
        {
            AddUninstallEntry(LocalMachine, Uninstall + @"\{" + Guid + "}", "empower slides", "empower GmbH", $"MsiExec.exe /X{{{Guid}}}");
            // This entry and the next each match only one of display name and publisher, so both
            // are expected to be kept.
            AddUninstallEntry(LocalMachine, Uninstall + @"\other-name", "Other", "empower GmbH", "MsiExec.exe /X{0f0f0f0f-0000-4000-8000-000000000002}");
            AddUninstallEntry(LocalMachine, Uninstall + @"\other-publisher", "empower look-alike", "Acme", "MsiExec.exe /X{0f0f0f0f-0000-4000-8000-000000000003}");
            var uninstaller = MakeScript("bundle", "setup.exe");
            // This quiet uninstaller is a script at a real path, so it is run. The next entry
            // points at a missing file, yet its key is still expected to be removed.
            AddUninstallEntry(LocalMachine, Uninstall + @"\empower-docs", "empower docs", "CydaDex GmbH", "setup.exe", $"\"{uninstaller}\" /uninstall /quiet");
            AddUninstallEntry(LocalMachine, Uninstall + @"\empower-sheets", "empower sheets", "CydaDex GmbH", "setup.exe", "\"/missing/setup.exe\" /quiet");
            // A fake msiexec in the working folder records the MsiExec call. The test expects that
            // call with /quiet appended to the entry's UninstallString.
            MakeScript(Work, "msiexec.exe");
            var installerCache = MakeFolder(Work, $@"C:\Windows\Installer\{{{Guid}}}");

            Cleanup<Empower96RemovalStrategy>();

            AssertGone(LocalMachine, Uninstall + @"\{" + Guid + "}", Uninstall + @"\empower-docs", Uninstall + @"\empower-sheets");
            AssertKept(LocalMachine, Uninstall + @"\other-name", Uninstall + @"\other-publisher");
            // The order is checked too: the quiet setup call is expected before the msiexec call.
            Assert.Equal(new[] { "setup.exe /uninstall /quiet", $"msiexec.exe /X{{{Guid}}} /quiet" }, Calls);
            // The folder named after the product code under the installer cache path is expected
            // to be deleted along with the entry.
            Assert.False(Directory.Exists(installerCache));
        }

        [Fact]
        public void AUsersInstallationTakesItsDependenciesAndThoseOfTheProductsRemovedPerMachine()
        {
            AddUninstallEntry(LocalMachine, Uninstall + @"\{" + Guid + "}", "empower slides", "empower GmbH", $"MsiExec.exe /X{{{Guid}}}");
            AddProfile("jdoe");
            AddUninstallEntry(Users, @"jdoe\" + Uninstall + @"\{b0b0b0b0-0000-4000-8000-000000000001}", "empower sync", "empower GmbH",
                "MsiExec.exe /X{b0b0b0b0-0000-4000-8000-000000000001}");
            const string dependencies = @"jdoe_Classes\Installer\Dependencies\";
            // Three Dependencies keys in the user's classes hive: one for the machine-wide
            // product, one for the user's own product, and one for neither, which must stay.
            SetValues(Users, dependencies + "{" + Guid + "}");
            SetValues(Users, dependencies + "{b0b0b0b0-0000-4000-8000-000000000001}");
            SetValues(Users, dependencies + "{c0c0c0c0-0000-4000-8000-000000000001}");

            Cleanup<Empower96RemovalStrategy>();

            AssertGone(Users, @"jdoe\" + Uninstall + @"\{b0b0b0b0-0000-4000-8000-000000000001}",
                dependencies + "{" + Guid + "}", dependencies + "{b0b0b0b0-0000-4000-8000-000000000001}");
            AssertKept(Users, dependencies + "{c0c0c0c0-0000-4000-8000-000000000001}");
        }

        [Fact]
        public void RemovesTheUserDataOfEmpowerProductsAndOrphanedComponents()
        {
            // Products are matched through InstallProperties; the second entry matches by name
            // alone, and its Products key and components are still expected to go.
            SetValues(LocalMachine, UserData + @"\Products\11c0e6a9\InstallProperties", ("DisplayName", "empower slides"), ("Publisher", "empower GmbH"));
            SetValues(LocalMachine, UserData + @"\Products\22c0e6a9\InstallProperties", ("DisplayName", "empower charts (broken)"), ("Publisher", "Other"));
            SetValues(LocalMachine, UserData + @"\Products\f0f0f0f0\InstallProperties", ("DisplayName", "Other"), ("Publisher", "Other"));
            SetValues(LocalMachine, UserData + @"\Components\c1", ("11c0e6a9", @"C:\ProgramData\empower\slides.config"));
            SetValues(LocalMachine, UserData + @"\Components\c2", ("22c0e6a9", @"C:\Program Files (x86)\empower\charts.dll"));
            SetValues(LocalMachine, UserData + @"\Components\c3", ("22c0e6a9", @"C:\ProgramData\charts.config"));
            SetValues(LocalMachine, UserData + @"\Components\c4", ("f0f0f0f0", @"C:\Program Files\Other\other.dll"));
            // This component holds values for a matching and a non-matching product. Only the
            // matching value is expected to be deleted, so the key survives with one value left.
            SetValues(LocalMachine, UserData + @"\Components\c5", ("11c0e6a9", @"C:\Windows\shared.dll"), ("f0f0f0f0", @"C:\Windows\shared.dll"));

            Cleanup<Empower96RemovalStrategy>();

            AssertGone(LocalMachine, UserData + @"\Products\11c0e6a9", UserData + @"\Products\22c0e6a9",
                UserData + @"\Components\c1", UserData + @"\Components\c2", UserData + @"\Components\c3");
            AssertKept(LocalMachine, UserData + @"\Products\f0f0f0f0", UserData + @"\Components\c4");
            Assert.Equal(new[] { "f0f0f0f0" }, ValueNames(LocalMachine, UserData + @"\Components\c5"));
        }
    }
}
