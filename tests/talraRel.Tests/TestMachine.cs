using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talraRel.Tests
{
    /// <summary>
    /// The machine the tests run on: one Mono registry store (MONO_REGISTRY_PATH is read once per
    /// process) and one working directory, both made anew for each test.
    /// </summary>
    public static class TestMachine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "talraRel.Tests");
        public static readonly string Store = Path.Combine(Root, "registry");
        public static readonly string Work = Path.Combine(Root, "work");

        static TestMachine() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);

        /// <summary>An empty machine with what every Windows machine has: HKLM\SOFTWARE\Classes and HKU\.DEFAULT.</summary>
        public static void Reset()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Work);
            Directory.SetCurrentDirectory(Work);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes").Close();
            Registry.Users.CreateSubKey(".DEFAULT").Close();
        }

        /// <summary>A process of that name (a copy of /bin/sleep), ended when disposed.</summary>
        public static SleepingProcess StartProcess(string name)
        {
            var file = Path.Combine(Root, "bin", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy("/bin/sleep", file, true);
            return new SleepingProcess(Process.Start(file, "60"));
        }

        public static (int ExitCode, string Output) RunCli()
        {
            var cli = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talraRel.CLI.exe");
            var info = new ProcessStartInfo("mono", $"\"{cli}\"")
            {
                WorkingDirectory = Work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    public sealed class SleepingProcess : IDisposable
    {
        public SleepingProcess(Process process) => Process = process;

        public Process Process { get; }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.Dispose();
        }
    }
}
