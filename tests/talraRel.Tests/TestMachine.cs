using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.Win32;
using NLog;
using NLog.Targets;
using talraRel.Services.Autofac.IoC;
using talraRel.Services.RemovalStrategies;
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
        /// <summary>
        /// All tests share these paths, the registry store, the current directory, the log and the
        /// calls file, so parallel runs are disabled.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "talraRel.Tests");
        public static readonly string Store = Path.Combine(Root, "registry");
        public static readonly string Work = Path.Combine(Root, "work");
        private static readonly string CallsFile = Path.Combine(Root, "calls.txt");

        /// <summary>
        /// Exception text is part of each entry, so assertions on Logged also see exceptions.
        /// </summary>
        public static readonly MemoryTarget Log = new MemoryTarget { Layout = "${level}|${message:withexception=true}" };

        static TestMachine()
        {
            // The static constructor runs before any test touches the registry, so Mono reads this
            // store path.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
            var configuration = new NLog.Config.LoggingConfiguration();
            // Every level goes to the memory target, so Trace and Debug messages can be asserted
            // on too.
            configuration.AddRuleForAllLevels(Log);
            LogManager.Configuration = configuration;
        }

        /// <summary>An empty machine with what every Windows machine has: HKLM\SOFTWARE\Classes and HKU\.DEFAULT.</summary>
        public static void Reset()
        {
            // Leave Root before deleting it, so the current directory never points into a removed
            // folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Work);
            Directory.SetCurrentDirectory(Work);
            // The registry store lives under Root, so the keys every machine has are made again
            // after deleting it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes").Close();
            Registry.Users.CreateSubKey(".DEFAULT").Close();
            Log.Logs.Clear();
        }

        public static string Logged => string.Join("\n", Log.Logs);

        /// <summary>The strategy of that type as the program gets it from the container.</summary>
        public static T Strategy<T>() where T : IRemovalStrategy =>
            AutofacContainer.InitializeContainer().Resolve<IEnumerable<IRemovalStrategy>>().OfType<T>().Single();

        /// <summary>Runs the strategy of that type as the program gets it from the container.</summary>
        public static void Cleanup<T>() where T : IRemovalStrategy => Strategy<T>().Cleanup();

        /// <summary>
        /// With no values given, only the key is created.
        /// </summary>
        public static void SetValues(RegistryKey root, string path, params (string Name, object Value)[] values)
        {
            using var key = root.CreateSubKey(path);
            foreach (var (name, value) in values)
                key.SetValue(name, value);
        }

        public static void AssertGone(RegistryKey root, params string[] paths) =>
            Assert.All(paths, path => Assert.False(KeyExists(root, path), path));

        public static void AssertKept(RegistryKey root, params string[] paths) =>
            Assert.All(paths, path => Assert.True(KeyExists(root, path), path));

        public static bool KeyExists(RegistryKey root, string path)
        {
            using var key = root.OpenSubKey(path);
            return key != null;
        }

        /// <summary>The key's value names in ordinal order.</summary>
        public static string[] ValueNames(RegistryKey root, string path)
        {
            using var key = root.OpenSubKey(path);
            // Ordinal order makes the array comparable with a fixed expected array.
            return key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        /// <summary>A file (and its folders) under <paramref name="folder"/>, which is made under the test's root when relative.</summary>
        public static string MakeFile(string folder, string name)
        {
            // An absolute folder replaces Root. For example, MakeFile(Work, "x") gives Work/x,
            // while MakeFile("sync/jdoe", "empower.sdf") gives Root/sync/jdoe/empower.sdf.
            var path = Path.Combine(Root, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>A script that logs its arguments as one line of <see cref="Calls"/>.</summary>
        public static string MakeScript(string folder, string name)
        {
            var path = MakeFile(folder, name);
            // Only the bare name and the arguments are logged, so Calls does not depend on the
            // folder. $* joins the arguments with spaces and drops their quoting.
            File.WriteAllText(path, $"#!/bin/sh\necho \"{name} $*\" >> \"{CallsFile}\"\n");
            // The wait ensures the script is executable before the code under test starts it.
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// With no calls file, no script has run.
        /// </summary>
        public static string[] Calls =>
            File.Exists(CallsFile) ? File.ReadAllLines(CallsFile) : new string[0];

        public static string MakeFolder(string folder, string name)
        {
            var path = Path.Combine(Root, folder, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A user profile folder named <paramref name="user"/> (so HKU\&lt;user&gt; is where its hive is mounted),
        /// listed in ProfileList, with ntuser.dat and the user's classes hive file where asked.
        /// </summary>
        public static string AddProfile(string user, bool ntuser = true, bool classes = true, string sid = null)
        {
            var profile = MakeFolder("profiles", user);
            if (ntuser)
                MakeFile(profile, "ntuser.dat");
            if (classes)
                MakeFile(profile, @"AppData\Local\Microsoft\Windows\UsrClass.dat");
            // The default SID, e.g. "s-1-5-21-jdoe" with 13 characters, is long enough to count as
            // a profile.
            SetValues(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid ?? "s-1-5-21-" + user}",
                ("ProfileImagePath", profile));
            return profile;
        }

        /// <summary>A process of that name (a copy of /bin/sleep), ended when disposed.</summary>
        public static SleepingProcess StartProcess(string name)
        {
            // The copy's file name is the process name the strategies look for.
            var file = Path.Combine(Root, "bin", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy("/bin/sleep", file, true);
            // Sixty seconds outlives any test. Dispose ends the process earlier.
            return new SleepingProcess(Process.Start(file, "60"));
        }

        /// <summary>Starts talraRel.CLI.exe of the test build, or of <paramref name="folder"/>, under mono.</summary>
        public static (int ExitCode, string Output) RunCli(string folder = null)
        {
            var cli = Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, "talraRel.CLI.exe");
            var info = new ProcessStartInfo("mono", $"\"{cli}\"")
            {
                WorkingDirectory = Work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(info);
            // Reading stderr asynchronously while reading stdout prevents a deadlock when the
            // child fills one pipe.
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
            // Kill can throw for a process that has already ended, e.g. one that a strategy
            // killed.
            if (!Process.HasExited)
                Process.Kill();
            Process.Dispose();
        }
    }
}
