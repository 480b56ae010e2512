/*
 * Builds the Autofac container, resolves the logger, refuses to continue while Word, Excel,
 * PowerPoint or Outlook is running, then calls Cleanup on each registered removal strategy. Exit
 * codes distinguish outcomes: 0 for success, 7 when an Office application blocks the run, 9 for
 * any exception.
 */
using Autofac;
using talraRel.Services.Autofac.IoC;
using talraRel.Services.RemovalStrategies;
using mio.Common.Core.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace talraRel.CLI
{
    public class Program
    {
        /// <summary>
        /// Set only once the container resolves it, so it is still null if container setup throws.
        /// </summary>
        private static ILogWrapper _logWrapper;

        public static void Main(string[] args)
        {
            try
            {
                IContainer container = AutofacContainer.InitializeContainer();
                _logWrapper = container.Resolve<ILogWrapper>();

                _logWrapper.Info("Start removal process");

                // Check if any Office application is running
                var runningOfficeApps = GetRunningOfficeApplications();
                // Environment.Exit ends the process here, so no removal strategy is resolved or
                // run while Office is open.
                if (runningOfficeApps.Any())
                {
                    string appsMessage = string.Join("\n", runningOfficeApps);
                    _logWrapper.Error($"Please close the following Microsoft Office application(s) before running the removal process:\n{appsMessage}");
                    Environment.Exit(7);
                }

                var removalStrategies = container.Resolve<IEnumerable<IRemovalStrategy>>();
                // Strategies run in the order the container enumerates them; an exception from one
                // skips the rest and ends with exit code 9.
                foreach (var removalStrategy in removalStrategies)
                {
                    removalStrategy.Cleanup();
                }

                _logWrapper.Info("Removal process finished!");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // A failure before the logger was resolved is written to standard error instead.
                if (_logWrapper == null)
                    Console.Error.WriteLine(ex);
                else
                    _logWrapper.Error(ex, "");
                Environment.Exit(9);
            }
        }

        private static List<string> GetRunningOfficeApplications()
        {
            var runningApps = new List<string>();

            // Names omit the .exe extension; one or more matching processes counts as running.
            bool isWordRunning = Process.GetProcessesByName("WINWORD").Length > 0;
            bool isExcelRunning = Process.GetProcessesByName("EXCEL").Length > 0;
            bool isPowerPointRunning = Process.GetProcessesByName("POWERPNT").Length > 0;
            bool isOutlookRunning = Process.GetProcessesByName("OUTLOOK").Length > 0;

            if (isWordRunning)
                runningApps.Add("Microsoft Word");
            if (isExcelRunning)
                runningApps.Add("Microsoft Excel");
            if (isPowerPointRunning)
                runningApps.Add("Microsoft PowerPoint");
            if (isOutlookRunning)
                runningApps.Add("Microsoft Outlook");

            // The list is empty when nothing is running.
            return runningApps;
        }
    }
}
