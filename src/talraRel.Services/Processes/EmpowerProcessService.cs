/*
 * Stops the running processes for five fixed names through the shared base routine. The list has
 * the three CydaDex names plus the template processor and the auto-updater.
 */
using mio.Common.Core.Logging;
using System.Collections.Generic;

namespace talraRel.Services.Processes
{
    public class EmpowerProcessService : ProcessServiceBase
    {
        private readonly List<string> _processNames = new List<string>
        {
            "empowerSync",
            "empower.docs.DefaultTemplateProcesser",
            "Caltevia.Empower.DataClient.Sync",
            "LiveUpdateHub",
            "caltevia.empower.AutoUpdater"
        };

        public EmpowerProcessService(ILogWrapper logWrapper) : base(logWrapper)
        {
        }

        /// <summary>
        /// Virtual, so a subclass can replace the stop. The names are processed in list order, so
        /// the sync processes are killed before the auto-updater.
        /// </summary>
        public virtual void StopProcesses()
        {
            StopProcesses(_processNames);
        }
    }
}
