/*
 * Runs the built command-line program under mono and checks its exit code and its combined
 * standard output and error.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace talraRel.Tests
{
    public class ProgramTests
    {
        public ProgramTests() => TestMachine.Reset();

        [Fact]
        public void RefusesToRunWhileOfficeApplicationsRun()
        {
            // While Word runs, the program stops with exit code 7 before removing anything.
            // Starting Excel as well must add Excel to the message.
            using var word = TestMachine.StartProcess("WINWORD");
            var (exitCode, output) = TestMachine.RunCli();
            Assert.Equal(7, exitCode);
            Assert.Contains("Microsoft Word", output);
            Assert.DoesNotContain("Removing empower", output);

            using var excel = TestMachine.StartProcess("EXCEL");
            (exitCode, output) = TestMachine.RunCli();
            Assert.Equal(7, exitCode);
            Assert.Contains("Microsoft Word", output);
            Assert.Contains("Microsoft Excel", output);
        }

        [Fact]
        public void RunsAllStrategiesAndFinishes()
        {
            var (exitCode, output) = TestMachine.RunCli();
            Assert.Equal(0, exitCode);
            Assert.Contains("Removal process finished!", output);
        }

        [Fact]
        public void ExitsWith9WhenTheContainerCannotBeBuilt()
        {
            // Copies every file of the test build except NLog.dll into a fresh folder. Building
            // the container then fails, and the program must exit with 9 and report the missing
            // assembly.
            var folder = TestMachine.MakeFolder("cli", "");
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(file => Path.GetFileName(file) != "NLog.dll"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

            var (exitCode, output) = TestMachine.RunCli(folder);

            Assert.Equal(9, exitCode);
            Assert.Contains("Could not load file or assembly 'NLog", output);
        }
    }
}
