using System.Collections.Generic;

namespace talraRel.Services.Installer
{
    public interface IEmpowerInstallerHandler
    {
        /// <summary>
        /// Cleanup file system. Also cleanup additional data if it is not removed because of an installer issue.
        /// </summary>
        /// <param name="alreadyRemovedMsiProductGuids">MSI Product GUIDs that were already removed</param>
        /// <returns>all product guids that were removed by the cleanup</returns>
        IEnumerable<string> CleanupInstaller(IEnumerable<string> alreadyRemovedMsiProductGuids);
        void RemoveAutorunEntries();
        void RemoveStartMenuEntries();
    }
    
    /// <summary>
    /// Unkown is the first member, so a default-initialized InstallerType holds it.
    /// </summary>
    public enum InstallerType
    {
        Unkown,
        Msi,
        Exe,
    }
}
