/*
 * Tests how Empower96RemovalStrategy treats user profiles listed in ProfileList. A profile with
 * both hive files present has its add-in keys, Run value, product keys and local data removed. A
 * profile missing ntuser.dat or its classes hive is logged and left untouched. The last test runs
 * the whole program to check the sync data of two other strategies.
 */
using System.IO;
using Microsoft.Win32;
using talraRel.Services.RemovalStrategies;
using Xunit;
using static talraRel.Tests.TestMachine;

namespace talraRel.Tests
{
    public class UserProfileTests
    {
        private const string PowerPointAddins = @"jdoe\SOFTWARE\Microsoft\Office\PowerPoint\Addins";
        /// <summary>
        /// The Run key inside the user's hive, reusing the machine path from RemovalJobTests.
        /// </summary>
        private const string Run = @"jdoe\" + RemovalJobTests.Run;

        public UserProfileTests() => Reset();

        /// <summary>
        /// Seeds one profile with one item of each kind the strategy removes. The flags drop
        /// ntuser.dat or the classes hive file so that the skip paths can be tested.
        /// </summary>
        private static string AddUserData(bool ntuser = true, bool classes = true)
        {
            var profile = AddProfile("jdoe", ntuser, classes);
            SetValues(Registry.Users, PowerPointAddins + @"\empower.slides.addin");
            SetValues(Registry.Users, PowerPointAddins + @"\other.addin");
            SetValues(Registry.Users, Run, ("empowerSync", "sync.exe"), ("OneDrive", "onedrive.exe"));
            SetValues(Registry.Users, @"jdoe\SOFTWARE\empower\slides", ("Theme", "dark"));
            MakeFile(profile, @"AppData\Local\empower\/logs/today.log");
            return profile;
        }

        [Fact]
        public void CleansAMountedProfile()
        {
            var profile = AddUserData();
            var reachRootPath = MakeFolder("reach", "jdoe");
            MakeFile(reachRootPath, "logs/today.log");
            // The reach folder is reachable only through the ReachRootPath value under the hive's
            // Environment key, and it is expected to be deleted.
            SetValues(Registry.Users, @"jdoe\Environment", ("ReachRootPath", reachRootPath));

            Cleanup<Empower96RemovalStrategy>();

            Assert.False(KeyExists(Registry.Users, PowerPointAddins + @"\empower.slides.addin"));
            Assert.True(KeyExists(Registry.Users, PowerPointAddins + @"\other.addin"));
            Assert.Equal(new[] { "OneDrive" }, ValueNames(Registry.Users, Run));
            Assert.False(KeyExists(Registry.Users, @"jdoe\SOFTWARE\empower"));
            Assert.False(Directory.Exists(Path.Combine(profile, @"AppData\Local\empower\")));
            Assert.False(Directory.Exists(reachRootPath));
        }

        [Fact]
        public void SkipsAProfileWhoseClassesHiveCannotBeMounted()
        {
            // Without UsrClass.dat the hive cannot be mounted, so the whole profile is skipped and
            // every item AddUserData seeded is expected to remain.
            var profile = AddUserData(classes: false);

            Cleanup<Empower96RemovalStrategy>();

            Assert.Contains("Unable to mount registry of user jdoe.", Logged);
            Assert.True(KeyExists(Registry.Users, PowerPointAddins + @"\empower.slides.addin"));
            // Ordinal sorting puts the upper-case name before the lower-case one.
            Assert.Equal(new[] { "OneDrive", "empowerSync" }, ValueNames(Registry.Users, Run));
            Assert.True(KeyExists(Registry.Users, @"jdoe\SOFTWARE\empower\slides"));
            Assert.True(File.Exists(Path.Combine(profile, @"AppData\Local\empower\/logs/today.log")));
        }

        [Fact]
        public void SkipsAProfileWithoutNtuserDat()
        {
            var profile = AddUserData(ntuser: false);

            Cleanup<Empower96RemovalStrategy>();

            // The log message includes the profile path, so the test checks for the exact folder
            // AddProfile made.
            Assert.Contains("ntuser.dat not found in " + profile, Logged);
            Assert.True(KeyExists(Registry.Users, @"jdoe\SOFTWARE\empower\slides"));
            Assert.True(File.Exists(Path.Combine(profile, @"AppData\Local\empower\/logs/today.log")));
        }

        [Fact]
        public void AFullRunRemovesTheSyncDataOfEmpower8To95AndEmpower7()
        {
            AddProfile("jdoe");
            var syncData = MakeFolder("sync", "empower8");
            MakeFile(syncData, "slides.db");
            var ceFile = MakeFile("sync/empower7", "empower.sdf");
            var configFile = MakeFile("sync/empower7", "Config.dat");
            var syncDataFolder = MakeFolder("sync/empower7", "SyncData");
            SetValues(Registry.Users, @"jdoe\SOFTWARE\empower\slides", ("SyncDataLocation", syncData));
            SetValues(Registry.Users, @"jdoe\SOFTWARE\CydaDex\empower", ("CEFile", ceFile));

            // Runs the CLI rather than a single strategy, so both the SyncDataLocation folder and
            // the CEFile sync files must be removed in the same run.
            var (exitCode, _) = RunCli();

            Assert.Equal(0, exitCode);
            Assert.False(Directory.Exists(syncData));
            Assert.False(File.Exists(ceFile));
            Assert.False(File.Exists(configFile));
            Assert.False(Directory.Exists(syncDataFolder));
        }
    }
}
