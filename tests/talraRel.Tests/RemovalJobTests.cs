/*
 * Gives each removal strategy one test that seeds the registry and folders with a typical
 * installation next to unrelated data. It runs the strategy as the container hands it out and
 * checks that only that product's traces are gone. The key path constants are public because
 * InstallerTests and UserProfileTests reuse them, prefixing a hive name where they point into HKU.
 */
using System.IO;
using System.Linq;
using talraRel.Services.RemovalStrategies;
using Xunit;
using static Microsoft.Win32.Registry;
using static talraRel.Tests.TestMachine;

namespace talraRel.Tests
{
    /// <summary>One test a removal job, each strategy as the container hands it to the program.</summary>
    public class RemovalJobTests
    {
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string Installer = @"SOFTWARE\Classes\Installer";

        public RemovalJobTests() => Reset();

        [Fact]
        public void Empower96RemovesTheMachineInstallation()
        {
            // The uninstall entry carries the product code. Its Installer Products, Features,
            // UpgradeCodes and Dependencies keys are expected to go with it, while those of the
            // other product stay.
            SetValues(LocalMachine, Uninstall + @"\{9a6e0c11-0000-4000-8000-000000000001}", ("DisplayName", "empower slides"),
                ("Publisher", "empower GmbH"), ("UninstallString", "MsiExec.exe /X{9a6e0c11-0000-4000-8000-000000000001}"));
            SetValues(LocalMachine, Uninstall + @"\{0f0f0f0f-0000-4000-8000-000000000002}", ("DisplayName", "Other"),
                ("Publisher", "Other"), ("UninstallString", "MsiExec.exe /X{0f0f0f0f-0000-4000-8000-000000000002}"));
            SetValues(LocalMachine, Installer + @"\Products\11c0e6a9", ("ProductName", "empower slides"));
            // This product has no Uninstall entry and no Features key, but its ProductName
            // matches. Its Products key and the upgrade code key naming it are still expected to
            // go.
            SetValues(LocalMachine, Installer + @"\Products\22c0e6a9", ("ProductName", "empower docs"));
            SetValues(LocalMachine, Installer + @"\Products\f0f0f0f0", ("ProductName", "Other"));
            SetValues(LocalMachine, Installer + @"\Features\11c0e6a9", ("Core", ""));
            SetValues(LocalMachine, Installer + @"\Features\f0f0f0f0", ("Core", ""));
            SetValues(LocalMachine, Installer + @"\UpgradeCodes\aa11c0e6", ("11c0e6a9", ""));
            SetValues(LocalMachine, Installer + @"\UpgradeCodes\aa22c0e6", ("22c0e6a9", ""));
            SetValues(LocalMachine, Installer + @"\UpgradeCodes\bbf0f0f0", ("f0f0f0f0", ""));
            SetValues(LocalMachine, Installer + @"\Dependencies\{9a6e0c11-0000-4000-8000-000000000001}");
            SetValues(LocalMachine, Installer + @"\Dependencies\{0f0f0f0f-0000-4000-8000-000000000002}");
            // Only the matching value is expected to leave the Run key; the other value and the
            // key itself stay.
            SetValues(LocalMachine, Run, ("empowerSync", "sync.exe"), ("OneDrive", "onedrive.exe"));
            SetValues(LocalMachine, @"SOFTWARE\empower\slides");
            SetValues(LocalMachine, @"SOFTWARE\empower\reports");
            SetValues(LocalMachine, @"SOFTWARE\Classes\empower.slides.connect");
            SetValues(LocalMachine, @"SOFTWARE\Classes\other.progid");
            // COM classes and records are matched by the CodeBase value in a subkey, yet the whole
            // CLSID or Record subkey is expected to go.
            SetValues(LocalMachine, @"SOFTWARE\Classes\CLSID\{c1}\InprocServer32", ("CodeBase", @"C:\Program Files (x86)\empower\slides.dll"));
            SetValues(LocalMachine, @"SOFTWARE\Classes\CLSID\{c2}\InprocServer32", ("CodeBase", @"C:\Program Files\Other\other.dll"));
            SetValues(LocalMachine, @"SOFTWARE\Classes\Record\{r1}\1.0", ("CodeBase", @"C:\Program Files (x86)\empower\sync\sync.dll"));
            SetValues(LocalMachine, @"SOFTWARE\Classes\Record\{r2}\1.0", ("CodeBase", @"C:\Program Files\Other\other.dll"));

            Cleanup<Empower96RemovalStrategy>();

            AssertGone(LocalMachine, Uninstall + @"\{9a6e0c11-0000-4000-8000-000000000001}", Installer + @"\Products\11c0e6a9",
                Installer + @"\Features\11c0e6a9", Installer + @"\UpgradeCodes\aa11c0e6", @"SOFTWARE\empower\slides",
                Installer + @"\Products\22c0e6a9", Installer + @"\UpgradeCodes\aa22c0e6",
                Installer + @"\Dependencies\{9a6e0c11-0000-4000-8000-000000000001}",
                @"SOFTWARE\Classes\empower.slides.connect", @"SOFTWARE\Classes\CLSID\{c1}", @"SOFTWARE\Classes\Record\{r1}");
            AssertKept(LocalMachine, Uninstall + @"\{0f0f0f0f-0000-4000-8000-000000000002}", Installer + @"\Products\f0f0f0f0",
                Installer + @"\Features\f0f0f0f0", Installer + @"\UpgradeCodes\bbf0f0f0", @"SOFTWARE\empower\reports",
                Installer + @"\Dependencies\{0f0f0f0f-0000-4000-8000-000000000002}",
                @"SOFTWARE\Classes\other.progid", @"SOFTWARE\Classes\CLSID\{c2}", @"SOFTWARE\Classes\Record\{r2}");
            // ValueNames sorts ordinally, so the comparison does not depend on the order the store
            // returns.
            Assert.Equal(new[] { "OneDrive" }, ValueNames(LocalMachine, Run));
        }

        [Fact]
        public void Empower8To95RemovesSyncDataStartMenuAndProgramFolder()
        {
            var profile = AddProfile("jdoe");
            // The sync data folder lies outside the profile and can be reached only through the
            // SyncDataLocation value in the user's hive.
            var syncData = MakeFolder("sync", "empower8");
            MakeFile(syncData, "slides.db");
            SetValues(Users, @"jdoe\SOFTWARE\empower\slides", ("SyncDataLocation", syncData));
            var startMenu = MakeFolder(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\empower");
            // The program folder keeps entries the product does not own: readme.txt and the empty
            // custom folder stay, while the slides folder and license.key are removed.
            var programFolder = MakeFolder(Work, @"empower\");
            MakeFile(programFolder, "slides/empower.slides.dll");
            MakeFile(programFolder, "license.key");
            MakeFile(programFolder, "readme.txt");
            MakeFolder(programFolder, "custom");

            Cleanup<Empower8To95RemovalStrategy>();

            Assert.False(Directory.Exists(syncData));
            Assert.False(Directory.Exists(startMenu));
            Assert.Equal(new[] { "custom" }, Directory.GetDirectories(programFolder).Select(Path.GetFileName));
            Assert.Equal(new[] { "readme.txt" }, Directory.GetFiles(programFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void CydaDexRemovesTheChartsPrototypeAndItsProductKeys()
        {
            const string pptAddins = @"SOFTWARE\Microsoft\Office\PowerPoint\Addins";
            // The prototype is identified by its fixed product code, since its entry has no
            // publisher. Its add-in keys are matched by name in both HKLM and the user's hive.
            SetValues(LocalMachine, Uninstall + @"\{f7479e4e-b902-4322-bba7-ee8cef9bfc43}", ("DisplayName", "Charts prototype"));
            SetValues(LocalMachine, pptAddins + @"\mio_pptchartsprototype.addinmodule");
            SetValues(LocalMachine, pptAddins + @"\zempower_charts.addinmodule");
            SetValues(LocalMachine, pptAddins + @"\other.addin");
            SetValues(LocalMachine, @"SOFTWARE\CydaDex\empower");
            SetValues(LocalMachine, @"SOFTWARE\CydaDex\other");
            AddProfile("jdoe");
            var installed = MakeFolder("charts", "prototype");
            MakeFile(installed, "charts.dll");
            SetValues(Users, @"jdoe\" + pptAddins + @"\mio_pptchartsprototype.addinmodule");
            SetValues(Users, @"jdoe\" + pptAddins + @"\other.addin");
            // The folder named in the Installed value is expected to be deleted together with this
            // key.
            SetValues(Users, @"jdoe\SOFTWARE\cydadex\mio.charting.powerpointaddin", ("Installed", installed));
            // An UpgradeCodes key in the user's hive that is expected to be removed with the
            // prototype.
            SetValues(Users, @"jdoe\SOFTWARE\Microsoft\Installer\UpgradeCodes\b7b9d4157b479f14aacf6cfc25ab03df", ("e4e9747f209b2234bb7aeec8feb9cf34", ""));

            Cleanup<CydaDexRemovalStrategy>();

            AssertGone(LocalMachine, Uninstall + @"\{f7479e4e-b902-4322-bba7-ee8cef9bfc43}",
                pptAddins + @"\mio_pptchartsprototype.addinmodule", pptAddins + @"\zempower_charts.addinmodule", @"SOFTWARE\CydaDex\empower");
            AssertKept(LocalMachine, pptAddins + @"\other.addin", @"SOFTWARE\CydaDex\other");
            AssertGone(Users, @"jdoe\" + pptAddins + @"\mio_pptchartsprototype.addinmodule", @"jdoe\SOFTWARE\cydadex\mio.charting.powerpointaddin",
                @"jdoe\SOFTWARE\Microsoft\Installer\UpgradeCodes\b7b9d4157b479f14aacf6cfc25ab03df");
            AssertKept(Users, @"jdoe\" + pptAddins + @"\other.addin");
            Assert.False(Directory.Exists(installed));
        }

        [Fact]
        public void Empower7RemovesTheSqlServerCompactSyncFiles()
        {
            // Seeds a user whose CEFile value points at the database beside the other sync files,
            // and returns the folder that holds them.
            string AddUserWithSyncFiles(string user)
            {
                AddProfile(user);
                var ceFile = MakeFile("sync/" + user, "empower.sdf");
                MakeFile("sync/" + user, "Config.dat");
                MakeFile("sync/" + user, "SyncData/data.bin");
                MakeFile("sync/" + user, "PresentationCache/cache.bin");
                SetValues(Users, user + @"\SOFTWARE\CydaDex\empower", ("CEFile", ceFile));
                return Path.GetDirectoryName(ceFile);
            }
            var onlySyncFiles = AddUserWithSyncFiles("jdoe");
            var alsoOtherFiles = AddUserWithSyncFiles("asmith");
            // An unknown file keeps the second folder: its sync files go but notes.txt stays. The
            // first folder, which holds only sync files, is expected to vanish entirely.
            MakeFile(alsoOtherFiles, "notes.txt");

            Cleanup<Empower7RemovalStrategy>();

            Assert.False(Directory.Exists(onlySyncFiles));
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(alsoOtherFiles).Select(Path.GetFileName));
        }
    }
}
