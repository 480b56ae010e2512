/*
 * Cleans a root directory by deleting the direct subfolders whose names are in a fixed list. It
 * also supplies a longer list of file names, including per-module license files, through the base
 * class's FileNames property. Its folder and file lists differ from those of
 * Empower8To95FileSystemCleaner, while the deletion loop is the same.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.FileSystem
{
    public class Empower96FileSystemCleaner : FileSystemCleanerBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        /// <summary>
        /// Matching ignores case, so a folder called brand control or MANIFESTDATA is also deleted;
        /// entries may contain spaces.
        /// </summary>
        private readonly string[] _folderNames =
            {
                "automation",
                "autoupdate",
                "autoupdatermanifests",
                "Brand Control",
                "branding",
                "data",
                "jit",
                "logs",
                "manifestData",
                "productmanifests",
                "tokenstore",
                "webview",
                "net",
                "netfx",
                "unmanaged"
            };

        /// <summary>
        /// Exposed through the overridden FileNames property. Each licensed module appears twice,
        /// once as a text key file and once as a .key file.
        /// </summary>
        public override string[] FileNames { get; } = 
            {
                "LocalServiceConfig.json", 
                "RemoteServiceConfig.xml", 
                "licensekey.txt", 
                "license.key", 
                "empowerDevice.dat", 
                "telemetry.config", 
                "aiassistant_licensekey.txt", 
                "aiassistant_license.key",
                "charts_licensekey.txt",
                "charts_license.key",
                "docs_licensekey.txt",
                "docs_license.key",
                "sheets_licensekey.txt",
                "sheets_license.key",
                "slidesenterprise_licensekey.txt",
                "slidesenterprise_license.key",
                "slidesprofessional_licensekey.txt",
                "slidesprofessional_license.key",
                "thirdpartynotice.txt"
            };

        public Empower96FileSystemCleaner(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
            : base(fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        protected override void RemoveEmpowerFoldersFromDirectory(string rootDirectory)
        {
            // Only direct children are listed, and an error from the listing is outside the try
            // and reaches the caller.
            var innerDirectories = _fileSystem.Directory.GetDirectories(rootDirectory, "*", SearchOption.TopDirectoryOnly);
            foreach (var folderPath in innerDirectories)
            {
                // A failure deleting one folder is logged, and the loop continues with the next.
                try
                {
                    var folderName = _fileSystem.Path.GetFileName(folderPath);
                    // GetFileName on a directory path yields its last segment, and that segment is
                    // what is compared.
                    if (_folderNames.Contains(folderName, StringComparer.OrdinalIgnoreCase))
                    {
                        _logWrapper.Trace("Deleting folder {0}", _stringAnonymizer.TryAnonymizePathOrUrl(folderPath));
                        _fileSystem.Directory.Delete(folderPath, true);
                    }
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e, "Failed to delete folder {0}.", _stringAnonymizer.TryAnonymizePathOrUrl(folderPath));
                }
            }
        }
    }
}
