/*
 * Checks the removal strategies against real folders and processes on the test machine. Each test
 * builds files, sleeping processes or recording scripts under TestMachine's root, then resolves a
 * strategy or the ADX registrator service from the Autofac container, runs it and inspects what is
 * left. The constructor resets the machine so each test starts from an empty working folder and
 * registry store. The `using` declarations dispose each started process, which kills any that are
 * still running when the test ends.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autofac;
using talraRel.Services.Adx;
using talraRel.Services.Autofac.IoC;
using talraRel.Services.RemovalStrategies;
using Xunit;
using static talraRel.Tests.TestMachine;

namespace talraRel.Tests
{
    public class FileSystemAndProcessTests
    {
        public FileSystemAndProcessTests() => Reset();

        [Fact]
        public void CleanersRemoveListedFoldersWhateverTheirCaseAndEmptiedRoots()
        {
            // LOGS is upper case, so the expected removal has to ignore case. Once every listed
            // entry in this folder is gone, the emptied folder itself is expected to go as well.
            var empowerFolder = MakeFolder(Work, @"empower\");
            MakeFile(empowerFolder, "LOGS/today.log");
            MakeFile(empowerFolder, "telemetry.config");
            var cydaDexFolder = MakeFolder(Work, @"CydaDex\");
            MakeFile(cydaDexFolder, "empower slides/slides.dll");
            MakeFile(cydaDexFolder, "charts/charts.dll");
            MakeFile(cydaDexFolder, "LocalServiceConfig.json");

            Cleanup<Empower96RemovalStrategy>();
            Cleanup<CydaDexRemovalStrategy>();

            Assert.False(Directory.Exists(empowerFolder));
            // Only charts survives in the second folder: the other two entries are removed, and
            // the folder stays because it is not empty.
            Assert.Equal(new[] { "charts" }, Directory.GetFileSystemEntries(cydaDexFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void EndsTheProductsProcessesOnly()
        {
            // Both processes are copies of /bin/sleep. Only the first name is expected to be
            // ended, so the test waits up to 5 s for that one and requires the other still to be
            // running.
            using var sync = StartProcess("empowerSync");
            using var other = StartProcess("otherSync");

            Cleanup<CydaDexRemovalStrategy>();

            Assert.True(sync.Process.WaitForExit(5000));
            Assert.False(other.Process.HasExited);
        }

        [Fact]
        public void GoesOnWhenAProcessEndsBeforeItIsKilled()
        {
            var strategy = Strategy<CydaDexRemovalStrategy>();
            using var sync = StartProcess("empowerSync");
            // Ends by itself while the first one's kill is awaited, so the process is gone when its turn comes.
            using var endingSync = new SleepingProcess(Process.Start(sync.Process.StartInfo.FileName, "0.9"));
            using var hub = StartProcess("LiveUpdateHub");

            strategy.Cleanup();

            Assert.True(hub.Process.WaitForExit(5000));
            // To pass, the strategy must skip the process that has already vanished and still go
            // on to end the hub started after it.
            Assert.DoesNotContain("Error occurred during clean up", Logged);
        }

        [Fact]
        public void DeregistersWellKnownAddinsThroughTheAdxRegistrator()
        {
            // The folder without a registrator is listed first, before its subfolder with one.
            var withRegistrator = MakeFolder(Work, "without/with");
            var addin = MakeFile(withRegistrator, "empower.dll");
            MakeFile(withRegistrator, "empower.unknown.dll");
            MakeScript(withRegistrator, "adxregistrator.exe");
            MakeFile(Work, "without/empower.docs.WordAddin.dll");
            var adxRegistrator = AutofacContainer.InitializeContainer().Resolve<IAdxRegistratorService>();

            adxRegistrator.DeregisterWellKnownAddins(Path.Combine(Work, "without"));

            // The unknown dll and the dll in the folder without a registrator yield no call. The
            // single expected line comes from the script, which appends its own name and arguments
            // to the calls file.
            Assert.Equal(new[] { $"adxregistrator.exe /uninstall={addin} /privileges=admin /log={withRegistrator}/adx_empower.dll.log" }, Calls);
        }
    }
}
