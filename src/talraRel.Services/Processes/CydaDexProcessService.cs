/*
 * Stops the running processes for three fixed names by passing the list to the shared base
 * routine. The base routine kills each instance in list order and pauses after each one.
 */
using System.Collections.Generic;
using mio.Common.Core.Logging;

namespace talraRel.Services.Processes
{
    public class CydaDexProcessService : ProcessServiceBase
    {      
        /// <summary>
        /// Names carry no file extension, because Process.GetProcessesByName matches on the bare
        /// process name.
        /// </summary>
        private readonly IEnumerable<string> _processNames = new List<string>
        {
            "empowerSync",
            "Caltevia.Empower.DataClient.Sync",
            "LiveUpdateHub"
        };

        public CydaDexProcessService(ILogWrapper logWrapper) : base(logWrapper)
        {
        }

        public virtual void StopProcesses()
        {
            StopProcesses(_processNames);
        }
    }
}
