/*
 * Uninstalls a fixed set of add-in assemblies found anywhere beneath an installation folder by
 * launching the registrator executable that sits beside each one. DeregisterWellKnownAddins hands
 * the static name list to DeregisterAddins, which searches the tree, keeps files whose names
 * appear in the list, and starts one uninstall process per match. Launches are spaced by a fixed
 * pause and not awaited. Any exception ends the remaining work with a single logged error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.Adx
{
    /// <summary>
    /// Service to call the AdxRegistrator to deregister all empower dlls
    /// </summary>
    public class AdxRegistratorService : IAdxRegistratorService
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;
        private const string CONST_ADXREGISTRATOR_EXE = "adxregistrator.exe";
        /// <summary>
        /// Exact file names to deregister. A file that the search pattern finds but that is absent
        /// here is skipped.
        /// </summary>
        private static readonly string[] _addinAssemblyNames =
        {
            "empower.Charts.PowerPointAddin.dll",
            "empower.Charts.ExcelAddin.dll",
            "empower.Charts.DataInputExcelAddin.dll",
            "empower.dll",
            "empower.docs.WordAddin.dll",
            "empower.mails.OutlookAddin.dll",
            "empower.sheets.ExcelAddin.dll"
        };
        public AdxRegistratorService(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        public void DeregisterWellKnownAddins(string installationFolder)
        {
            DeregisterAddins(installationFolder, _addinAssemblyNames);
        }

        private void DeregisterAddins(string installationFolder, IEnumerable<string> addinAssemblyNames)
        {
            // A missing folder is only traced, not treated as an error.
            if (!_fileSystem.Directory.Exists(installationFolder))
            {
                _logWrapper.Trace("No program folder found in '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(installationFolder));
                return;
            }

            string currentFileFolder = string.Empty;
            var assemblyNames = addinAssemblyNames.ToList();
            try
            {
                // The wildcard search over all subdirectories narrows the candidates, and the name
                // filter then compares file names ignoring case.
                var addInFiles = _fileSystem.Directory.GetFiles(installationFolder, "empower*dll", SearchOption.AllDirectories).Where(x => assemblyNames.Contains(_fileSystem.Path.GetFileName(x), StringComparer.OrdinalIgnoreCase));

                foreach (var addInPath in addInFiles)
                {

                    currentFileFolder = _fileSystem.Path.GetDirectoryName(addInPath);
                    if (string.IsNullOrEmpty(currentFileFolder))
                        continue;
                    // The registrator must sit in the same folder as the add-in, otherwise that
                    // add-in is skipped.
                    if (!_fileSystem.File.Exists(_fileSystem.Path.Combine(currentFileFolder, CONST_ADXREGISTRATOR_EXE)))
                    {
                        _logWrapper.Trace("No adxregistrator found. Skipping deregistration");
                        continue;
                    }
                    _logWrapper.Trace("Found an addin in '{0}'. Starting deregistration process", _stringAnonymizer.TryAnonymizePathOrUrl(addInPath));
                    // The log goes beside the add-in: for X.dll it is adx_X.dll.log.
                    var args = $"/uninstall=\"{addInPath}\" /privileges=admin /log=\"{_fileSystem.Path.Combine(currentFileFolder, $"adx_{_fileSystem.Path.GetFileName(addInPath)}.log")}\"";
                    System.Diagnostics.Process.Start(_fileSystem.Path.Combine(currentFileFolder, CONST_ADXREGISTRATOR_EXE), args)?.Dispose();
                    // The process is disposed without waiting, so this five-second pause is the
                    // only spacing between launches; three matches take at least 15 seconds.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                // currentFileFolder names the last folder reached, or is empty if the failure came
                // before the first match.
                _logWrapper.Error(e, "Failed to run the deregistration process for folder '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(currentFileFolder));
            }

        }
    }
}
