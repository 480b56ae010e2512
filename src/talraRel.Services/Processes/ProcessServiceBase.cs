/*
 * Ends processes by name. For each name in order, every running instance is looked up, killed and
 * disposed, and a failed kill is logged as a warning instead of stopping the run. A one-second
 * sleep follows each instance, so three matching instances add about three seconds, and a name
 * with no running instance adds none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using mio.Common.Core.Logging;

namespace talraRel.Services.Processes
{
    public abstract class ProcessServiceBase
    {
        private readonly ILogWrapper _logWrapper;
        
        protected ProcessServiceBase(ILogWrapper logWrapper)
        {
            _logWrapper = logWrapper;
        }

        protected void StopProcesses(IEnumerable<string> processNames)
        {
            foreach (var processName in processNames)
            {
                StopProcess(processName);
            }
        }
        
        /// <summary>
        /// Only a per-instance failure is caught. The GetProcessesByName lookup sits outside the
        /// try, so an exception from it propagates to the caller.
        /// </summary>
        private void StopProcess(string processName)
        {
            var procs = Process.GetProcessesByName(processName);
            foreach (var proc in procs)
            {
                try
                {
                    _logWrapper.Trace($"Killing process {proc.ProcessName} ({proc.Id})");
                    proc.Kill();
                }
                catch (Exception e)
                {
                    _logWrapper.Warn(e, $"Unable to kill process {processName}");
                }
                finally
                {
                    proc.Dispose();
                }

                Thread.Sleep(1000); // Wait 1 secs
            }
        }
    }
}
