using Xunit;

namespace talraRel.Tests
{
    public class ProgramTests
    {
        public ProgramTests() => TestMachine.Reset();

        [Fact]
        public void RefusesToRunWhileOfficeApplicationsRun()
        {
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
    }
}
