/*
 * Cleans a root directory by deleting the direct subfolders whose names appear in a fixed list. It
 * also supplies a fixed list of file names through the base class's FileNames property. It plugs
 * into FileSystemCleanerBase by overriding the folder step and that property.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.FileSystem
{
    public class Empower8To95FileSystemCleaner : FileSystemCleanerBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        /// <summary>
        /// Folder names compared, ignoring case, against each direct subfolder's name. A subfolder
        /// that is not listed, such as one with an extra suffix, is kept.
        /// </summary>
        private readonly string[] _folderNames =
            {
                "charts",
                "slides",
                "sync",
                "logs",
                "data",
                "branding",
                "productmanifests",
                "empower sheets",
                "empower mails",
                "empower docs",
                "eav",
                "sheets",
                "docs",
                "mails",
                "tokenstore",
                "autoupdater",
                "webview",
                "loader",
                "temp",
                "automation",
                "autoupdate",
                "autoupdatermanifests"
            };

        /// <summary>
        /// File names that this cleaner exposes through the overridden FileNames property.
        /// </summary>
        public override string[] FileNames { get; } = 
            {
                "LocalServiceConfig.json",
                "RemoteServiceConfig.xml",
                "LicenseKey.txt",
                "license.key",
                "empowerDevice.dat",
                "syncstatus.json"
            };

        public Empower8To95FileSystemCleaner(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
            : base(fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        protected override void RemoveEmpowerFoldersFromDirectory(string rootDirectory)
        {
            // All direct subfolders are listed and then filtered by exact name, rather than by a
            // wildcard pattern. The listing itself is outside the try.
            var innerDirectories = _fileSystem.Directory.GetDirectories(rootDirectory, "*", SearchOption.TopDirectoryOnly);
            foreach (var folderPath in innerDirectories)
            {
                // The per-folder try means a failed recursive delete is logged and the next folder
                // is still checked.
                try
                {
                    var folderName = _fileSystem.Path.GetFileName(folderPath);
                    if (_folderNames.Contains(folderName, StringComparer.OrdinalIgnoreCase))
                    {
                        _logWrapper.Trace("Deleting folder '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(folderPath));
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
